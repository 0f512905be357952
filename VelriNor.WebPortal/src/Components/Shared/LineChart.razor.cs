/*
 * Draws percentage trends as an SVG line chart with a legend, or shows an empty-state message when
 * there are fewer than two samples. BuildRenderTree lays down the horizontal grid, one polyline
 * per series, time labels under the axis and a figcaption legend with each series' latest value. X
 * and Y map a sample index and a percent into a fixed 640 by 220 viewBox inside the padding, and N
 * formats every coordinate. The same CssClass goes on a series' polyline and on its legend swatch,
 * so the line and the swatch share a colour.
 */
namespace VelriNor.WebPortal.Components.Shared;

using System.Net;
using VelriNor.Console.Services;
using VelriNor.WebPortal.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

public class LineChart : ComponentBase
{
    /// <summary>
    /// Percent values for the grid lines and their axis labels; Y places 100 at the top and 0 at
    /// the bottom.
    /// </summary>
    private static readonly int[] Ticks = [0, 25, 50, 75, 100];
    private const int Width = 640;
    private const int Height = 220;
    /// <summary>
    /// Margins inside the viewBox: the left one holds the percent labels and the bottom one the
    /// time labels, which leaves a 592 by 184 plot area.
    /// </summary>
    private const int PadLeft = 40, PadRight = 8, PadTop = 10, PadBottom = 26;

    /// <summary>Samples, oldest first; at least two for a drawable line.</summary>
    [Parameter, EditorRequired] public IReadOnlyList<FleetTrendPointData> Points { get; set; } = [];

    /// <summary>The lines to draw. Each series' colour comes from its CSS class, so no inline colours.</summary>
    [Parameter, EditorRequired] public IReadOnlyList<ChartSeries> Series { get; set; } = [];

    /// <summary>Headline for the aria-label.</summary>
    [Parameter] public string Title { get; set; } = "Trend";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // X divides by Points.Count - 1, so this check also keeps a single sample from causing a
        // division by zero.
        if (Points.Count < 2)
        {
            builder.OpenComponent<EmptyState>(0);
            builder.AddComponentParameter(1, "Icon", "M3 12h4l3 8l4-16l3 8h4");
            builder.AddComponentParameter(2, "Title", "Not enough data yet");
            builder.AddComponentParameter(3, "Text", "The trend appears once the Server has collected a few samples.");
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(4, "figure");
        builder.AddAttribute(5, "class", "chart");

        builder.OpenElement(6, "svg");
        builder.AddAttribute(7, "class", "chart-svg");
        builder.AddAttribute(8, "viewBox", $"0 0 {Width} {Height}");
        builder.AddAttribute(9, "role", "img");
        builder.AddAttribute(10, "aria-label", AriaLabel);
        builder.AddAttribute(11, "focusable", "false");

        // Sequence numbers are fixed per call site, so every pass through this loop reuses the
        // same ones, which is what the render-tree diff expects.
        foreach (var tick in Ticks)
        {
            var y = Y(tick);
            builder.OpenElement(12, "line");
            builder.AddAttribute(13, "class", "chart-grid");
            builder.AddAttribute(14, "x1", PadLeft);
            builder.AddAttribute(15, "x2", Width - PadRight);
            builder.AddAttribute(16, "y1", N(y));
            builder.AddAttribute(17, "y2", N(y));
            builder.CloseElement();
            // Labels end 8 units left of the plot area and sit 4 units below their grid line.
            builder.AddContent(18, SvgText(PadLeft - 8, y + 4, "end", $"{tick}%"));
        }

        foreach (var series in Series)
        {
            builder.OpenElement(19, "polyline");
            builder.AddAttribute(20, "class", "chart-line " + series.CssClass);
            builder.AddAttribute(21, "points", PointsFor(series));
            builder.CloseElement();
        }

        builder.AddContent(22, SvgText(PadLeft, Height - 6, "start", XLabel(Points[0])));
        builder.AddMarkupContent(23, "\n");
        builder.AddContent(24, SvgText(Width - PadRight, Height - 6, "end", "now"));
        builder.CloseElement();

        builder.AddMarkupContent(25, "\n");
        builder.OpenElement(26, "figcaption");
        builder.AddAttribute(27, "class", "chart-legend");
        foreach (var series in Series)
        {
            builder.OpenElement(28, "span");
            builder.AddAttribute(29, "class", "legend-item");
            builder.OpenElement(30, "span");
            builder.AddAttribute(31, "class", "legend-swatch " + series.CssClass);
            builder.AddAttribute(32, "aria-hidden", "true");
            builder.CloseElement();
            builder.AddMarkupContent(33, "\n");
            builder.AddContent(34, series.Name);
            builder.AddContent(35, " ");
            builder.OpenElement(36, "span");
            builder.AddAttribute(37, "class", "mono");
            // The legend shows the newest sample, Points[^1].
            builder.AddContent(38, N(series.Value(Points[^1])));
            builder.AddContent(39, "%");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Spreads samples evenly across the plot width: with 5 points, index 2 lands at 40 + 2 * 592 /
    /// 4 = 336.
    /// </summary>
    private double X(int index) => PadLeft + (double)index * (Width - PadLeft - PadRight) / (Points.Count - 1);

    /// <summary>
    /// Clamps to 0–100 and inverts the value, since SVG y grows downward: Y(75) = 10 + 25 * 184 /
    /// 100 = 56, and 120 is drawn as 100, at y 10.
    /// </summary>
    private static double Y(double percent) => PadTop + ((100 - Math.Clamp(percent, 0, 100)) * (Height - PadTop - PadBottom) / 100);

    /// <summary>
    /// Produces the space-separated "x,y" list that polyline needs; values 0, 50 and 100 over three
    /// samples give "40,194 336,102 632,10".
    /// </summary>
    private string PointsFor(ChartSeries series) => string.Join(' ', Points.Select((p, i) => $"{N(X(i))},{N(Y(series.Value(p)))}"));

    /// <summary>
    /// Describes the span from the first to the last sample's timestamp through Format.Ago, with
    /// any "just now" in the result shortened to "now".
    /// </summary>
    private string XLabel(FleetTrendPointData first) => Format.Ago(first.Timestamp, Points[^1].Timestamp).Replace("just now", "now");

    /// <summary>What a screen reader gets in place of the line: the headline, the time span and the latest values.</summary>
    private string AriaLabel =>
        $"{Title} over {XLabel(Points[0]).Replace(" ago", string.Empty)}: " +
        string.Join(", ", Series.Select(s => $"{s.Name} now {N(s.Value(Points[^1]))}%"));

    /// <summary>
    /// MarkupString is inserted as raw markup, so the label text is HTML-encoded here, and the
    /// coordinates go through N.
    /// </summary>
    private static MarkupString SvgText(double x, double y, string anchor, string content) =>
        new($"<text class=\"chart-axis\" x=\"{N(x)}\" y=\"{N(y)}\" text-anchor=\"{anchor}\">{WebUtility.HtmlEncode(content)}</text>");

    /// <summary>
    /// Invariant culture keeps the decimal separator a dot, because a comma would break SVG numbers
    /// and the "x,y" pairs. "0.#" keeps at most one decimal, so 33.33 becomes "33.3" and 56.0
    /// becomes "56".
    /// </summary>
    private static string N(double value) => value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>One plotted line: a display name for the legend, a CSS class carrying the colour, and the 0–100 % reading plotted.</summary>
    public sealed record ChartSeries(string Name, string CssClass, Func<FleetTrendPointData, float> Value);
}
