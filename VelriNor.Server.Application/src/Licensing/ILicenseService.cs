using VelriNor.Shared.Licensing;
using System.Collections.Generic;

namespace VelriNor.Server.Application.Licensing;

/// <summary>Coarse license state used to build the effective <see cref="LicenseStatus"/>.</summary>
public enum LicenseStatusKind
{
    /// <summary>A valid license is in use.</summary>
    Valid = 0,
    /// <summary>A valid license is in use but lapses soon.</summary>
    ExpiringSoon = 1,
    /// <summary>The license has ended.</summary>
    Expired = 2,
    /// <summary>The license's seat count is exceeded.</summary>
    OverSeats = 3,
}

/// <summary>
/// Top-level computed license state.
/// </summary>
/// <param name="Features">Enabled feature codes.</param>
/// <param name="ExpiresAt">Expiry; <c>null</c> for perpetual.</param>
/// <param name="DaysLeft">Whole days until expiry; <c>null</c> for perpetual.</param>
/// <param name="SupportUntil">Support maintenance end.</param>
/// <param name="Customer">Licensee.</param>
/// <param name="Email">Contact email.</param>
/// <param name="LicenseId">License GUID.</param>
/// <param name="InstallationId">The installation this license targets/was issued for.</param>
/// <param name="IsBuiltInTrial">Whether the built-in trial is running.</param>
/// <param name="Revoked">Whether the license is revoked.</param>
/// <param name="TamperDetected">Some marker component mismatched.</param>
/// <param name="ClockRollbackDetected">Clock rolled back.</param>
/// <param name="Message">Human-readable summary.</param>
/// <param name="LastOnlineCheckAt">When the last recorded online call happened.</param>
/// <param name="LastOnlineCheckResult">What that call yielded.</param>
/// <param name="SigningKey">The key the license was signed with.</param>
public sealed record LicenseStatus(
    LicenseStatusKind Kind,
    string Type,
    string Tier,
    IReadOnlyList<string> Features,
    int Seats,
    int SeatsUsed,
    System.DateTimeOffset IssuedAt,
    System.DateTimeOffset? ExpiresAt,
    int? DaysLeft,
    System.DateTimeOffset? SupportUntil,
    string Customer,
    string Email,
    System.Guid LicenseId,
    System.Guid InstallationId,
    bool IsBuiltInTrial,
    bool Revoked,
    bool TamperDetected,
    bool ClockRollbackDetected,
    string Message,
    System.DateTimeOffset? LastOnlineCheckAt,
    string? LastOnlineCheckResult,
    LicenseTrustedKey? SigningKey = null)
{
    /// <summary>Whether the license has ended (<see cref="Kind"/> is <see cref="LicenseStatusKind.Expired"/>).</summary>
    public bool IsExpired => Kind == LicenseStatusKind.Expired;

    /// <summary>Whether <paramref name="feature"/> is in the enabled <see cref="Features"/> set.</summary>
    /// <param name="feature">The feature code to test.</param>
    /// <returns>True iff the feature is in the enabled set.</returns>
    public bool Has(string feature) => Features.Contains(feature);

    /// <summary>
    /// Maps <see cref="Kind"/> onto the snake_case status code
    /// (<c>valid</c>, <c>expiring_soon</c>, <c>expired</c>, <c>over_seats</c>).
    /// </summary>
    public string StatusCode => Kind switch
    {
        LicenseStatusKind.ExpiringSoon => "expiring_soon",
        LicenseStatusKind.Expired => "expired",
        LicenseStatusKind.OverSeats => "over_seats",
        _ => "valid",
    };
}
