namespace VelriNor.Server.Application.Licensing;

using VelriNor.Shared.Licensing;

/// <summary>The keys trusted for license verification, and any problem found with them.</summary>
public interface ILicenseIntegrity
{
    IReadOnlyList<LicenseTrustedKey> TrustedKeys { get; }

    /// <summary>
    /// Null when no problem was found with the keys.
    /// </summary>
    string? Problem { get; }
}
