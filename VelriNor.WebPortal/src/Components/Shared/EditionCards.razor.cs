using VelriNor.Shared.Licensing;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace VelriNor.WebPortal.Components.Shared;

/// <summary>
/// The available VelriNor editions as feature lists — unconditional, since
/// these records describe products rather than this server. Self-contained:
/// <see cref="LicenseTiers.Label"/> and <see cref="LicenseFeatures"/> carry the
/// names and feature lists.
/// </summary>
public class EditionCards : ComponentBase
{
    private const string CheckIcon = "M3 12a9 9 0 1 0 18 0a9 9 0 1 0-18 0M9 12l2 2l4-4";

    /// <summary>
    /// Built once per type. Higher tiers list only what they add: if Professional is Starter plus
    /// two features, Except leaves just those two on its card. Array order is display order.
    /// </summary>
    private static readonly (string Id, IReadOnlyList<string> Items, string? Intro)[] Editions =
    [
        ("starter", LicenseFeatures.Starter, null),
        ("professional", LicenseFeatures.Professional.Except(LicenseFeatures.Starter).ToList(), "Everything in Starter, plus:"),
        ("enterprise", LicenseFeatures.Enterprise.Except(LicenseFeatures.Professional).ToList(), "Everything in Professional, plus:")
    ];

    /// <summary>Edition whose card is emphasised (the upgrade path a caller wants to show).</summary>
    [Parameter]
    public string? Highlight { get; set; }

    /// <summary>Edition this portal is currently running (shown with a "Your edition" pill).</summary>
    [Parameter]
    public string? Current { get; set; }

    /// <summary>Feature id to mark on its card(s) — the one the reader reached this page for.</summary>
    [Parameter]
    public string? Feature { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "edition-grid");
        // Sequence numbers repeat on every iteration. Cards carry no key and are matched by
        // position, which holds because Editions never changes.
        foreach (var (id, items, intro) in Editions)
        {
            var label = LicenseTiers.Label(id);

            builder.OpenElement(2, "section");
            // A null suffix concatenates as empty, leaving a trailing space that the class list
            // ignores.
            builder.AddAttribute(3, "class", "card edition-card " + (id == Highlight ? "is-target" : null));
            builder.AddAttribute(4, "aria-label", label + " edition");

            builder.OpenElement(5, "header");
            builder.AddAttribute(6, "class", "card-header");
            builder.OpenElement(7, "h2");
            builder.AddAttribute(8, "class", "card-title");
            builder.AddContent(9, label);
            builder.CloseElement();
            // Current wins over Highlight: a card that is both shows the "Your edition" pill but
            // still gets the is-target class.
            if (id == Current)
            {
                builder.AddMarkupContent(10, "<span class=\"pill pill-info\">Your edition</span>");
            }
            else if (id == Highlight)
            {
                builder.AddMarkupContent(11, "<span class=\"pill pill-success\">Recommended</span>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(12, "\n            ");

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "card-body");
            if (intro != null)
            {
                builder.OpenElement(15, "p");
                builder.AddAttribute(16, "class", "muted edition-intro");
                builder.AddContent(17, intro);
                builder.CloseElement();
            }
            builder.OpenElement(18, "ul");
            builder.AddAttribute(19, "class", "edition-features");
            foreach (var item in items)
            {
                builder.OpenElement(20, "li");
                // A null value makes Blazor omit the attribute, so only the item matching Feature
                // gets a class. The match is exact and case-sensitive.
                builder.AddAttribute(21, "class", item == Feature ? "is-target" : null);
                builder.OpenComponent<Icon>(22);
                builder.AddComponentParameter(23, "Path", CheckIcon);
                builder.CloseComponent();
                builder.AddContent(24, " ");
                builder.AddContent(25, LicenseFeatures.Label(item));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
