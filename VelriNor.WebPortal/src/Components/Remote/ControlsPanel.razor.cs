/*
 * Renders one row per entry in RemoteActions.Restrictions. Each row has a Disable and an Enable
 * button that pass the entry's off or on kind to OnAction, and the parent decides what each kind
 * does. While Connected is false, every button is disabled and a hint is shown above the list.
 */
using VelriNor.Console.Services;
using VelriNor.WebPortal.Remote;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace VelriNor.WebPortal.Components.Remote;

public class ControlsPanel : ComponentBase
{
    [Parameter] public bool Connected { get; set; }
    [Parameter] public EventCallback<RestrictionActionKind> OnAction { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Connected)
        {
            builder.AddMarkupContent(0, "<p class=\"field-hint\">Available while the screen is connected.</p>");
        }

        builder.OpenElement(1, "ul");
        builder.AddAttribute(2, "class", "remote-controls");

        // Each tuple supplies the row label, the kind sent by Disable and the kind sent by Enable.
        // Because foreach gives each iteration its own variables, every lambda below reports its
        // own row's kinds.
        foreach (var (label, off, on) in RemoteActions.Restrictions)
        {
            // Rows carry no key, so re-renders match them to the restriction list by position.
            builder.OpenElement(3, "li");
            builder.AddAttribute(4, "class", "remote-controls-row");
            builder.OpenElement(5, "span");
            builder.AddContent(6, label);
            builder.CloseElement();
            builder.AddMarkupContent(7, "\n            ");

            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "seg");
            builder.AddAttribute(10, "role", "group");
            builder.AddAttribute(11, "aria-label", label);

            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "type", "button");
            builder.AddAttribute(14, "class", "seg-btn");
            // A false value makes the renderer leave the disabled attribute out entirely.
            builder.AddAttribute(15, "disabled", !Connected);
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnAction.InvokeAsync(off)));
            builder.AddContent(17, "Disable");
            builder.CloseElement();
            builder.AddMarkupContent(18, "\n                ");

            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "type", "button");
            builder.AddAttribute(21, "class", "seg-btn");
            builder.AddAttribute(22, "disabled", !Connected);
            builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnAction.InvokeAsync(on)));
            builder.AddContent(24, "Enable");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
