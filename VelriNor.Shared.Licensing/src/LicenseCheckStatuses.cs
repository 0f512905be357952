namespace VelriNor.Shared.Licensing;

/// <summary>The valid values of <see cref="LicenseCheckResponse.Status" />. Plain strings on the wire.</summary>
public static class LicenseCheckStatuses
{
    /// <summary>The checked license stands.</summary>
    public const string Valid = "valid";

    /// <summary>The checked license is withdrawn.</summary>
    public const string Revoked = "revoked";

    /// <summary>The checked license is superseded; carries <see cref="LicenseCheckResponse.ReplacementLicense" />.</summary>
    public const string Replaced = "replaced";

    /// <summary>An activation or trial answer; carries <see cref="LicenseCheckResponse.License" />.</summary>
    public const string Issued = "issued";

    public static readonly IReadOnlyList<string> All = [Valid, Revoked, Replaced, Issued];
}
