/*
 * Decides whether a portal page opens by checking in a fixed order: a missing status or an
 * always-open page passes first, then the web_portal feature, then expiry, and last the feature
 * that the page's relative path maps to.
 */
using VelriNor.Console.Services;
using VelriNor.WebPortal.Components.Pages;

namespace VelriNor.WebPortal.Services;

/// <summary>
///   Decides whether a portal page is open under the Customer's licence.
/// </summary>
public static class LicenseGate
{
    public static (LicenseGateKind Kind, string? Feature) Evaluate(LicenseStatusData? status, Type pageType, string relativePath)
    {
        if (status is null || AlwaysOpen.Contains(pageType))
            return (LicenseGateKind.Open, null);
        if (!status.Has("web_portal"))
            return (LicenseGateKind.WebPortalNotIncluded, "web_portal");
        if (status.IsExpired)
            return (LicenseGateKind.Expired, null);
        var feature = PortalNavigation.FeatureFor(relativePath);
        return LicenseDisplay.IsLocked(status, feature)
            ? (LicenseGateKind.FeatureLocked, feature)
            : (LicenseGateKind.Open, null);
    }

    /// <summary>
    /// These pages are checked before web_portal and expiry, so they stay reachable under any
    /// licence.
    /// </summary>
    private static readonly Type[] AlwaysOpen =
    [
        typeof(Licensing),
        typeof(Support),
        typeof(ChangePassword),
    ];
}
