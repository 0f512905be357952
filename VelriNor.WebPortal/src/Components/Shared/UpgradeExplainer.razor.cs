/*
 * Builds either an editions overview or a feature-gate page from an optional feature id.
 * OnParametersSet turns Feature into the minimum tier that unlocks it and stores that in _tier. A
 * non-null _tier switches the heading and subtitle to upgrade wording and is passed to
 * EditionCards as the edition to highlight. The installation's current license, read from the
 * injected monitor, supplies the current-edition sentence, the Current tier for the cards and the
 * contact details. A row of actions follows: the Licensing page, an external purchase page and a
 * sales mail link.
 */
namespace VelriNor.WebPortal.Components.Shared;

using VelriNor.Console.Services;
using VelriNor.Shared.Licensing;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

/// <summary>
/// An explicit, honest answer to "What do I get for paying more?" — the <see cref="EditionCards"/>
/// reference table preceded by a plain-language explanation and clear call to action. Used both as the
/// Upgrade page (Feature left empty, no highlight) and wherever a feature is gated
/// (Feature set, highlighting the cheapest edition that unlocks it).
/// </summary>
public class UpgradeExplainer : ComponentBase
{
    /// <summary>
    /// SVG path shared by the Licensing button and the purchase button.
    /// </summary>
    private const string KeyIcon =
        "m16.555 3.843l3.602 3.602a2.877 2.877 0 0 1 0 4.069l-2.643 2.643a2.877 2.877 0 0 1-4.069 0l-.301-.301l-6.558 6.558a2 2 0 0 1-1.239.578L5.172 21H4a1 1 0 0 1-.993-.883L3 20v-1.172a2 2 0 0 1 .467-1.284l.119-.13L4 17h2v-2h2v-2l2.144-2.144l-.301-.301a2.877 2.877 0 0 1 0-4.069l2.643-2.643a2.877 2.877 0 0 1 4.069 0M15 9h.01";

    /// <summary>Optional feature id (see <see cref="LicenseFeatures"/>) being gated; drives the heading, the highlighted edition and the subtitle.</summary>
    [Parameter] public string? Feature { get; set; }

    [Inject] private ILicenseStatusMonitor License { get; set; } = null!;

    /// <summary>
    /// Null when no feature is being gated, and also if MinimumTier yields null for a feature, in
    /// which case the page falls back to the plain editions heading and subtitle.
    /// </summary>
    private string? _tier;

    private string Title => _tier is null ? "Editions" : $"Upgrade to {LicenseTiers.Label(_tier)}";

    /// <summary>
    /// Recomputed on every parameter change before rendering, so a host that changes Feature gets a
    /// new heading and highlight.
    /// </summary>
    protected override void OnParametersSet() => _tier = string.IsNullOrWhiteSpace(Feature) ? null : LicenseFeatures.MinimumTier(Feature);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The title fragment carries its own sequence numbers, separate from this builder's.
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Upgrade · VelriNor")));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(4);
        builder.AddComponentParameter(5, "Title", Title);
        // Feature! holds here because _tier is only non-null when Feature was not null or
        // whitespace.
        builder.AddComponentParameter(6, "Subtitle", _tier is null ? "What each VelriNor edition includes" : LicenseDisplay.UpgradeText(Feature!));
        builder.CloseComponent();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "alert alert-info upgrade-current");
        builder.AddAttribute(10, "role", "status");
        builder.OpenComponent<Icon>(11);
        builder.AddComponentParameter(12, "Path", "M5 13a2 2 0 0 1 2-2h10a2 2 0 0 1 2 2v6a2 2 0 0 1-2 2H7a2 2 0 0 1-2-2zM11 16a1 1 0 1 0 2 0a1 1 0 1 0-2 0M8 11V7a4 4 0 1 1 8 0v4");
        builder.CloseComponent();
        builder.AddMarkupContent(13, "\n");
        builder.OpenElement(14, "span");
        // Without a license the edition sentence is dropped, and only the instruction to apply a
        // license remains.
        var current = License.Current;
        if (current is not null)
        {
            builder.AddContent(15, "This installation has the " + LicenseDisplay.EditionText(current) + ". ");
        }
        builder.AddMarkupContent(16, "Apply a license for a higher edition on the Licensing page, or contact us to buy one.");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<EditionCards>(18);
        builder.AddComponentParameter(19, "Highlight", _tier);
        // Null when there is no current license.
        builder.AddComponentParameter(20, "Current", License.Current?.Tier);
        builder.AddComponentParameter(21, "Feature", Feature);
        builder.CloseComponent();

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "upgrade-actions");

        builder.OpenElement(25, "a");
        builder.AddAttribute(26, "class", "btn btn-primary");
        // A relative href, resolved against the document's base URI.
        builder.AddAttribute(27, "href", "licensing");
        builder.OpenComponent<Icon>(28);
        builder.AddComponentParameter(29, "Path", KeyIcon);
        builder.CloseComponent();
        builder.AddContent(30, " Go to Licensing");
        builder.CloseElement();
        builder.AddMarkupContent(31, "\n");

        builder.OpenElement(32, "a");
        builder.AddAttribute(33, "class", "btn btn-secondary");
        builder.AddAttribute(34, "href", "https://vendor.example/remote-monitoring-software.html");
        builder.AddAttribute(35, "target", "_blank");
        // noopener keeps the new tab from reaching this page through window.opener.
        builder.AddAttribute(36, "rel", "noopener");
        builder.OpenComponent<Icon>(37);
        builder.AddComponentParameter(38, "Path", KeyIcon);
        builder.CloseComponent();
        builder.AddContent(39, " Buy license");
        builder.CloseElement();
        builder.AddMarkupContent(40, "\n");

        builder.OpenElement(41, "a");
        builder.AddAttribute(42, "class", "btn btn-secondary");
        // The current license, possibly null, is handed to SupportInfo to build the mailto link.
        builder.AddAttribute(43, "href", SupportInfo.LicenceMailto(License.Current));
        builder.OpenComponent<Icon>(44);
        builder.AddComponentParameter(45, "Path", "M3 7a2 2 0 0 1 2-2h14a2 2 0 0 1 2 2v10a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2zm0 0l9 6l9-6");
        builder.CloseComponent();
        builder.AddContent(46, " Contact sales");
        builder.CloseElement();
        builder.AddMarkupContent(47, "\n");

        builder.OpenElement(48, "span");
        builder.AddAttribute(49, "class", "muted");
        builder.AddContent(50, "Buy or renew: ");
        // Added as text content, so the address is escaped rather than rendered as markup.
        builder.AddContent(51, SupportInfo.SupportEmail(License.Current));
        builder.CloseElement();

        builder.CloseElement();
    }
}
