/*
 * Renders a page header with an h1 title and an optional plain-text subtitle in one block, and an
 * optional actions block beside it.
 */
namespace VelriNor.WebPortal.Components.Shared;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

public class PageHeader : ComponentBase
{
    /// <summary>Page heading text.</summary>
    [Parameter, EditorRequired] public string Title { get; set; } = string.Empty;

    /// <summary>Optional one-line context below the title. Plain text only, so it cannot carry markup or script.</summary>
    [Parameter] public string? Subtitle { get; set; }

    /// <summary>Optional action buttons or links, rendered right-aligned.</summary>
    [Parameter] public RenderFragment? Actions { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "page-header");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "page-header-text");
        builder.OpenElement(4, "h1");
        builder.AddAttribute(5, "class", "page-title");
        // tabindex -1 lets script move focus to the heading without adding it to the tab order.
        builder.AddAttribute(6, "tabindex", "-1");
        builder.AddContent(7, Title);
        builder.CloseElement();
        // Only null skips the subtitle; an empty string still renders an empty paragraph.
        if (Subtitle is not null)
        {
            builder.OpenElement(8, "p");
            builder.AddAttribute(9, "class", "page-subtitle");
            builder.AddContent(10, Subtitle);
            builder.CloseElement();
        }
        builder.CloseElement();

        // When no fragment is supplied the actions wrapper is left out, so no empty container is
        // rendered.
        if (Actions is not null)
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "page-actions");
            builder.AddContent(13, Actions);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
