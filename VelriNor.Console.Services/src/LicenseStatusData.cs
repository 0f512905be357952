using System;
using System.Collections.Generic;
using System.Linq;
using VelriNor.Shared.Licensing;

namespace VelriNor.Console.Services;

/// <summary>
/// The console's projection of the license state returned by the license server.
/// </summary>
public sealed record LicenseStatusData(
    string Status,
    string Type,
    string Tier,
    IReadOnlyList<string> Features,
    int Seats,
    int SeatsUsed,
    DateTimeOffset? IssuedAt,
    DateTimeOffset? ExpiresAt,
    int? DaysLeft,
    DateTimeOffset? SupportUntil,
    string? Customer,
    string? Email,
    string? LicenseId,
    string? InstallationId,
    bool IsBuiltInTrial,
    bool Revoked,
    string? Message,
    string? SupportEmail,
    DateTimeOffset? LastOnlineCheckAt,
    string? LastOnlineCheckResult,
    string? ServerVersion,
    // Which signing key signed the license file this state was parsed from; null when unknown.
    string? SigningKeyId = null,
    string? SigningKeyName = null)
{
    /// <summary>"vendor key 9906ed16" / "{name} key abc123"; null when no signing key is known.</summary>
    public string? SigningKeyLabel => SigningKeyId is null
        ? null
        : $"{SigningKeyName ?? "vendor"} key {SigningKeyId}";

    // ---- convenience classification, mirroring the server's LicenseState statuses ----
    public bool IsTrial => Type == "trial";
    /// <summary>
    /// Status holds a single value, so at most one of these three flags is true. The comparisons
    /// are exact and case-sensitive, so any other status string leaves all three false. Revoked is
    /// a separate field and does not affect them.
    /// </summary>
    public bool IsExpired => Status == "expired";
    public bool IsExpiringSoon => Status == "expiring_soon";
    public bool IsOverSeats => Status == "over_seats";
    public string TierLabel => LicenseTiers.Label(Tier);
    public string TypeLabel => LicenseTypes.Label(Type);

    /// <summary>
    /// This is an exact, case-sensitive match against the feature list, so a differently cased
    /// feature name returns false.
    /// </summary>
    public bool Has(string feature) => Features.Contains(feature);

    /// <summary>Seat usage as a 0–100 percentage (without a seat count: 100 when seats are used, else 0).</summary>
    public int UsagePercent => Seats > 0
        ? (int)Math.Round(100.0 * SeatsUsed / Seats)
        : (SeatsUsed > 0 ? 100 : 0);
}
