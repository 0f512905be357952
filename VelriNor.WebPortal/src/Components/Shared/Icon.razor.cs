using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace VelriNor.WebPortal.Components.Shared;

/// <summary>
/// A single monochrome line icon: a 24×24 outline SVG drawn from one <c>path</c>
/// (an SVG path string). Without a <see cref="Label"/> it is hidden from assistive
/// technology; with one it is announced as an image.
/// </summary>
public class Icon : ComponentBase
{
    [Parameter]
    public string? Class { get; set; }

    [Parameter]
    public string? Label { get; set; }

    [Parameter]
    [EditorRequired]
    public string Path { get; set; } = string.Empty;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "svg");
        builder.AddAttribute(1, "class", "icon " + Class);
        builder.AddAttribute(2, "viewBox", "0 0 24 24");
        // aria-hidden and role form exclusive pairs, and a null value omits the attribute. Only a
        // null Label hides the icon; an empty one announces an unnamed image.
        builder.AddAttribute(3, "aria-hidden", Label == null ? "true" : null);
        builder.AddAttribute(4, "role", Label == null ? null : "img");
        builder.AddAttribute(5, "aria-label", Label);
        // Keeps older browsers from making the SVG a tab stop.
        builder.AddAttribute(6, "focusable", "false");
        builder.OpenElement(7, "path");
        builder.AddAttribute(8, "d", Path);
        builder.CloseElement();
        builder.CloseElement();
    }
}
