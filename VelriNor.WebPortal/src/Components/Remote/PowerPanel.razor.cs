/*
 * Shows one button per entry of RemoteActions.Power, enabled only while Connected, and sends the
 * chosen action to the parent through OnAction. An action that RemoteActions.IsDisruptive reports
 * is held in _confirm instead, which opens a dialog naming the action and host. Its confirm button
 * raises the held action, while Cancel or closing the dialog only clears it.
 */
using VelriNor.Console.Services;
using VelriNor.WebPortal.Components.Fleet;
using VelriNor.WebPortal.Remote;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace VelriNor.WebPortal.Components.Remote;

/// <summary>The power actions, with the disruptive ones behind a confirmation.</summary>
public class PowerPanel : ComponentBase
{
    [Parameter] public bool Connected { get; set; }
    [EditorRequired, Parameter] public string Hostname { get; set; } = string.Empty;
    [Parameter] public EventCallback<PowerActionKind> OnAction { get; set; }

    /// <summary>
    /// Null means no dialog is open; otherwise it holds the action waiting for confirmation.
    /// </summary>
    private PowerActionKind? _confirm;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The hint appears above the buttons, which are still rendered but disabled.
        if (!Connected)
        {
            builder.AddMarkupContent(0, "<p class=\"field-hint\">Available while the screen is connected.</p>");
        }

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "remote-grid");
        foreach (var (action, label) in RemoteActions.Power)
        {
            builder.OpenElement(3, "button");
            builder.AddAttribute(4, "type", "button");
            builder.AddAttribute(5, "class", "btn btn-secondary btn-sm");
            builder.AddAttribute(6, "disabled", !Connected);
            // Each loop pass deconstructs into fresh variables, so every button's lambda captures
            // its own action.
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Click(action)));
            builder.AddContent(8, label);
            builder.CloseElement();
        }

        builder.CloseElement();

        // Binding to pending gives the dialog fragments a non-null value to label, without reading
        // _confirm again.
        if (_confirm is PowerActionKind pending)
        {
            builder.OpenComponent<FleetDialog>(9);
            builder.AddComponentParameter(10, "Title", "Confirm action");
            builder.AddComponentParameter(11, "OnClose", EventCallback.Factory.Create(this, () => { _confirm = null; }));
            builder.AddComponentParameter(12, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(13, "p");
                content.AddMarkupContent(14, "“");
                content.AddContent(15, Label(pending));
                content.AddMarkupContent(16, "” runs on ");
                content.AddContent(17, Hostname);
                content.AddContent(18, " immediately, without warning the person using it. Continue?");
                content.CloseElement();
            }));
            builder.AddComponentParameter(19, "Footer", (RenderFragment)(footer =>
            {
                footer.OpenElement(20, "button");
                footer.AddAttribute(21, "type", "button");
                footer.AddAttribute(22, "class", "btn btn-ghost");
                footer.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirm = null; }));
                footer.AddContent(24, "Cancel");
                footer.CloseElement();
                footer.AddMarkupContent(25, " ");
                footer.OpenElement(26, "button");
                footer.AddAttribute(27, "type", "button");
                footer.AddAttribute(28, "class", "btn btn-danger");
                footer.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmAsync));
                footer.AddContent(30, Label(pending));
                footer.CloseElement();
            }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Only called with an action that came from a button built from this same list, so First finds
    /// a match.
    /// </summary>
    private static string Label(PowerActionKind action) => RemoteActions.Power.First(p => p.Action == action).Label;

    private Task Click(PowerActionKind action)
    {
        // Non-disruptive actions skip the dialog and go straight to the parent.
        if (RemoteActions.IsDisruptive(action))
        {
            _confirm = action;
            return Task.CompletedTask;
        }

        return OnAction.InvokeAsync(action);
    }

    private Task ConfirmAsync()
    {
        // The confirm button exists only while _confirm holds a value. Clearing it before invoking
        // closes the dialog on the next render, whatever the parent does.
        PowerActionKind action = _confirm!.Value;
        _confirm = null;
        return OnAction.InvokeAsync(action);
    }
}
