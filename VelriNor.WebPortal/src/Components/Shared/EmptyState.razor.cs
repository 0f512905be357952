using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace VelriNor.WebPortal.Components.Shared;

/// <summary>
/// A calm, centred state for when a region has nothing to show yet — a circled icon
/// above a title and an optional line of context. Used inside a card body in place
/// of an empty table or a blank panel, so "nothing here" reads as designed rather
/// than broken.
/// </summary>
public class EmptyState : ComponentBase
{
    [Parameter]
    public string? Text { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    public string Icon { get; set; } = "M3 12a9 9 0 1 0 18 0a9 9 0 1 0-18 0M9 12l2 2l4-4";

    [Parameter]
    [EditorRequired]
    public string Title { get; set; } = string.Empty;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "empty-state");
        // role=status makes this a polite live region, so screen readers announce the message when
        // it appears.
        builder.AddAttribute(2, "role", "status");

        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "empty-state-icon");
        builder.OpenComponent<Icon>(5);
        builder.AddComponentParameter(6, "Path", this.Icon);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n    ");

        builder.OpenElement(8, "p");
        builder.AddAttribute(9, "class", "empty-state-title");
        builder.AddContent(10, Title);
        builder.CloseElement();

        // Only null skips the line. An empty string still renders an empty paragraph.
        if (Text != null)
        {
            builder.OpenElement(11, "p");
            builder.AddAttribute(12, "class", "empty-state-text");
            builder.AddContent(13, Text);
            builder.CloseElement();
        }

        // Extra content such as action buttons goes last, inside the centred block. A null
        // fragment adds nothing.
        builder.AddContent(14, ChildContent);
        builder.CloseElement();
    }
}
