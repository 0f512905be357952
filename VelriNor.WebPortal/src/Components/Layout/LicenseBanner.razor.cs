/*
 * Shows a licence banner above the page content whose kind, text and support mail link come from
 * the current status of the injected licence monitor, and renders nothing when that kind is None.
 * The component subscribes to the monitor's Changed event when it initialises, starts the monitor
 * with a five-minute interval on its first interactive render, and re-renders on each change until
 * it is disposed. Trial banners turn a trailing purchase phrase into an inline link, while warning
 * and danger banners add a renewal or apply action plus a separate purchase link.
 */
using VelriNor.Console.Services;
using VelriNor.WebPortal.Components.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace VelriNor.WebPortal.Components.Layout;

/// <summary>
/// Sits under the top bar with the trial state, an expiry warning,
/// or a danger state once the licence has lapsed.
///
/// Renders nothing when the licence needs no banner.
/// </summary>
public class LicenseBanner : ComponentBase, IDisposable
{
    /// <summary>Trailing text of a trial banner, rendered as a purchase link instead.</summary>
    const string TrialSuffix = " · Buy license";

    /// <summary>
    /// Opened in a new tab by both of the purchase links below.
    /// </summary>
    const string BuyLicenseUrl = "https://vendor.example/buy-license.html";

    const string KeyIcon = "m16.555 3.843l3.602 3.602a2.877 2.877 0 0 1 0 4.069l-2.643 2.643a2.877 2.877 0 0 1-4.069 0l-.301-.301l-6.558 6.558a2 2 0 0 1-1.239.578L5.172 21H4a1 1 0 0 1-.993-.883L3 20v-1.172a2 2 0 0 1 .467-1.284l.119-.13L4 17h2v-2h2v-2l2.144-2.144l-.301-.301a2.877 2.877 0 0 1 0-4.069l2.643-2.643a2.877 2.877 0 0 1 4.069 0M15 9h.01";

    const string WarningIcon = "M12 9v4m-1.637-9.409L2.257 17.125a1.914 1.914 0 0 0 1.636 2.871h16.214a1.914 1.914 0 0 0 1.636-2.87L13.637 3.59a1.914 1.914 0 0 0-3.274 0M12 16h.01";

    [Inject] ILicenseStatusMonitor License { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The kind decides whether anything renders at all, and it also picks the CSS modifier,
        // the ARIA role, the icon and the action links below.
        var kind = LicenseDisplay.BannerKind(License.Current);
        if (kind == LicenseBannerKind.None)
        {
            return;
        }

        var status = License.Current;
        var text = LicenseDisplay.BannerText(status);
        var mailto = SupportInfo.LicenceMailto(status);

        builder.OpenElement(0, "div");
        // The modifier comes from the enum name, so Danger yields the class license-banner-danger.
        builder.AddAttribute(1, "class", "license-banner license-banner-" + kind.ToString().ToLowerInvariant());
        // Danger uses the alert role so assistive technology announces it at once; the other kinds
        // use the quieter status role.
        builder.AddAttribute(2, "role", kind == LicenseBannerKind.Danger ? "alert" : "status");
        builder.OpenComponent<Icon>(3);
        builder.AddComponentParameter(4, "Path", kind == LicenseBannerKind.Trial ? KeyIcon : WarningIcon);
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\n");

        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "license-banner-text");
        // Only a trial text ending exactly in TrialSuffix is split: for a text such as "Trial ends
        // soon · Buy license", the part before the suffix plus " · " is written as text and the
        // phrase becomes a link. Other trial texts are written whole.
        if (kind == LicenseBannerKind.Trial && text.EndsWith(TrialSuffix, StringComparison.Ordinal))
        {
            builder.AddContent(8, text.Substring(0, text.Length - TrialSuffix.Length) + " · ");
            builder.OpenElement(9, "a");
            builder.AddAttribute(10, "href", BuyLicenseUrl);
            builder.AddAttribute(11, "target", "_blank");
            // noopener keeps the newly opened tab from reaching back into this window.
            builder.AddAttribute(12, "rel", "noopener");
            builder.AddContent(13, "Buy license");
            builder.CloseElement();
        }
        else
        {
            builder.AddContent(14, text);
        }
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n");

        builder.OpenElement(16, "span");
        builder.AddAttribute(17, "class", "license-banner-actions");
        if (kind == LicenseBannerKind.Danger)
        {
            builder.AddMarkupContent(18, "<a class=\"btn btn-sm btn-danger\" href=\"licensing\">Apply license</a>");
        }
        else if (kind == LicenseBannerKind.Warning)
        {
            builder.AddMarkupContent(19, "<a class=\"btn btn-sm btn-secondary\" href=\"licensing\">Renew</a>");
        }
        // Trial banners get no separate purchase link here; when their text carries TrialSuffix,
        // the inline link covers them.
        if (kind != LicenseBannerKind.Trial)
        {
            builder.OpenElement(20, "a");
            builder.AddAttribute(21, "class", "license-banner-link");
            builder.AddAttribute(22, "href", BuyLicenseUrl);
            builder.AddAttribute(23, "target", "_blank");
            builder.AddAttribute(24, "rel", "noopener");
            builder.AddContent(25, "Buy license");
            builder.CloseElement();
        }
        // The mail link appears for every banner kind, and its address and mailto target are both
        // derived from the same status.
        builder.OpenElement(26, "a");
        builder.AddAttribute(27, "class", "license-banner-link");
        builder.AddAttribute(28, "href", mailto);
        builder.AddContent(29, "Buy or renew: ");
        builder.AddContent(30, SupportInfo.SupportEmail(status));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Subscribed here and removed in Dispose, so a disposed banner no longer reacts to licence
    /// changes.
    /// </summary>
    protected override void OnInitialized() =>
        License.Changed += OnChanged;

    protected override void OnAfterRender(bool firstRender)
    {
        // Starting only on the first interactive render keeps prerendering from starting the
        // monitor, and later renders do not call Start again.
        if (firstRender && RendererInfo.IsInteractive)
        {
            License.Start(TimeSpan.FromMinutes(5));
        }
    }

    /// <summary>
    /// InvokeAsync moves the re-render onto the component's dispatcher, since Changed may be raised
    /// outside it.
    /// </summary>
    void OnChanged() => InvokeAsync(StateHasChanged);

    public void Dispose() => License.Changed -= OnChanged;
}
