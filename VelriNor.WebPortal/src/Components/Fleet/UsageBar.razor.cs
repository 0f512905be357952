/*
 * Draws a percentage as a thin SVG bar: a full-width track rectangle, a fill rectangle over it
 * whose width and tone class come from the Usage helpers, and an optional text value.
 */
using System.Globalization;
using VelriNor.WebPortal.Services.Fleet;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace VelriNor.WebPortal.Components.Fleet;

public class UsageBar : ComponentBase
{
    [Parameter] public double Percent { get; set; }
    [Parameter] public string Label { get; set; } = "Usage";
    [Parameter] public bool Compact { get; set; }
    [Parameter] public bool ShowValue { get; set; } = true;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        // Without Compact the class ends in a trailing space, since concatenating null adds
        // nothing.
        builder.AddAttribute(1, "class", "computers-usage " + (Compact ? "is-compact" : null));

        builder.OpenElement(2, "svg");
        builder.AddAttribute(3, "class", "computers-usage-bar");
        // The 100-unit-wide viewBox makes the fill's width read directly as a percentage of the
        // track. preserveAspectRatio none stretches the bar to whatever size CSS gives it.
        builder.AddAttribute(4, "viewBox", "0 0 100 6");
        builder.AddAttribute(5, "preserveAspectRatio", "none");
        builder.AddAttribute(6, "role", "img");
        builder.AddAttribute(7, "aria-label", Label + " " + Usage.Percent(Percent));
        builder.AddMarkupContent(8,
            "<rect class=\"computers-usage-track\" x=\"0\" y=\"0\" width=\"100\" height=\"6\" rx=\"3\"></rect>");
        builder.OpenElement(9, "rect");
        builder.AddAttribute(10, "class", "computers-usage-fill tone-" + Usage.Tone(Percent));
        builder.AddAttribute(11, "x", "0");
        builder.AddAttribute(12, "y", "0");
        // Invariant culture with at most one decimal keeps the attribute a valid SVG number, where
        // a comma-decimal culture would write 42,5.
        builder.AddAttribute(13, "width", Usage.Clamp(Percent).ToString("0.#", CultureInfo.InvariantCulture));
        builder.AddAttribute(14, "height", "6");
        builder.AddAttribute(15, "rx", "3");
        builder.CloseElement();
        builder.CloseElement();

        if (ShowValue)
        {
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "computers-usage-value mono");
            builder.AddContent(18, Usage.Percent(Percent));
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
