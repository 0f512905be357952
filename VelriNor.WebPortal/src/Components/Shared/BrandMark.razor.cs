using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace VelriNor.WebPortal.Components.Shared;

/// <summary>
/// The VelriNor Prism symbol — the brand artwork rendered at logo size as a
/// lone <c>&lt;img&gt;</c>. The artwork is a static web asset of this library, so
/// it resolves through the <c>_content/VelriNor.WebPortal/</c> prefix.
/// </summary>
public class BrandMark : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Empty alt plus aria-hidden mark the image as decorative. The relative src resolves
        // against the document base href.
        builder.AddMarkupContent(0, "<img class=\"brand-mark\" src=\"_content/VelriNor.WebPortal/brand/prism-symbol.png\" alt aria-hidden=\"true\">");
    }
}
