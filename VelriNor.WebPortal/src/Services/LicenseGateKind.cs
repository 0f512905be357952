namespace VelriNor.WebPortal.Services;

/// <summary>Why the local license does or does not open the web portal's feature.</summary>
public enum LicenseGateKind
{
    /// <summary>Content renders.</summary>
    Open,

    /// <summary>The licensed roster excludes the module.</summary>
    WebPortalNotIncluded,

    /// <summary>The license has expired.</summary>
    Expired,

    /// <summary>The feature is locked.</summary>
    FeatureLocked,
}
