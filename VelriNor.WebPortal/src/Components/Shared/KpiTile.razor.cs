using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace VelriNor.WebPortal.Components.Shared;

/// <summary>
/// A headline number: a label and icon over a large mono value, with an optional
/// muted hint below. While the value is not yet known a loading skeleton stands in
/// for it. The card's colour is set by <see cref="Tone"/>; <c>neutral</c> is the
/// default.
/// </summary>
public class KpiTile : ComponentBase
{
    [Parameter]
    public string? Value { get; set; }

    [Parameter]
    public string? Hint { get; set; }

    [Parameter]
    [EditorRequired]
    public string Label { get; set; } = string.Empty;

    [Parameter]
    public string Icon { get; set; } = "M3 12h4l3 8l4-16l3 8h4";

    [Parameter]
    public string Tone { get; set; } = "neutral";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Tone is appended verbatim, so it must match an existing kpi-* style. A null Tone yields
        // the bare class kpi-.
        builder.AddAttribute(1, "class", "card kpi kpi-" + Tone);

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "kpi-head");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "kpi-label");
        builder.AddContent(6, Label);
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n        ");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "kpi-icon");
        // The wrapper hides the icon from assistive technology regardless of how Icon handles its
        // own Label.
        builder.AddAttribute(10, "aria-hidden", "true");
        builder.OpenComponent<Icon>(11);
        builder.AddComponentParameter(12, "Path", this.Icon);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        // Only null means loading. An empty string renders an empty value instead of the skeleton,
        // so pass placeholder text for a number known to be missing.
        if (Value == null)
        {
            // The skeleton has no text, so the aria-label gives assistive technology something to
            // announce.
            builder.AddMarkupContent(13, "<span class=\"kpi-value skeleton\" aria-label=\"Loading\"></span>");
        }
        else
        {
            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "kpi-value mono");
            builder.AddContent(16, Value);
            builder.CloseElement();
        }

        if (Hint != null)
        {
            builder.OpenElement(17, "span");
            builder.AddAttribute(18, "class", "kpi-hint");
            builder.AddContent(19, Hint);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
