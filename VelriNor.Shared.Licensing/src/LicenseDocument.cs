using System.Text.Json.Serialization;

namespace VelriNor.Shared.Licensing;

/// <summary>The signed contents of a license file.</summary>
/// <remarks>
///     <see cref="FormatVersion" /> is inside the signed bytes; a file on any other version is refused.
/// </remarks>
public sealed record LicenseDocument
{
    /// <summary>The only <see cref="FormatVersion" /> this source tree reads or writes.</summary>
    public const int CurrentFormatVersion = 1;

    /// <summary>Must equal <see cref="CurrentFormatVersion" />.</summary>
    public required int FormatVersion { get; init; }

    /// <summary>Which signed product this license is for.</summary>
    public required string Product { get; init; }

    /// <summary>Stable identifier for this license.</summary>
    public required Guid LicenseId { get; init; }

    public required string Customer { get; init; }
    /// <summary>
    /// Validate does not check Email; only Customer must be non-blank.
    /// </summary>
    public required string Email { get; init; }

    /// <summary>One of <see cref="LicenseTypes" />.</summary>
    public required string Type { get; init; }

    /// <summary>One of <see cref="LicenseTiers" />.</summary>
    public required string Tier { get; init; }

    /// <summary>Licensed seat count.</summary>
    public required int Seats { get; init; }

    /// <summary>
    /// Only bound on ExpiresAt that Validate uses; it never compares either against the current
    /// time.
    /// </summary>
    public required DateTimeOffset IssuedAt { get; init; }

    /// <summary>Required for subscription and trial; null for perpetual.</summary>
    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>When the support entitlement lapses.</summary>
    public DateTimeOffset? SupportUntil { get; init; }

    /// <summary>Install GUID this file is scoped to. Null means not device-scoped; an empty GUID is refused.</summary>
    public Guid? InstallationId { get; init; }

    /// <summary>Free text.</summary>
    public string? Notes { get; init; }

    /// <summary>Feature keys granted by this license, checked by <see cref="LicenseFeatures.ListProblem" />.</summary>
    public IReadOnlyList<string>? Features { get; init; }

    /// <summary>Which issuing key signed this license, if named.</summary>
    public string? Kid { get; init; }

    /// <summary>True when this license carries no expiry. Derived, never stored.</summary>
    [JsonIgnore]
    public bool NeverExpires => Type is LicenseTypes.Perpetual;

    /// <summary>Null if internally consistent, otherwise a human-readable reason.</summary>
    /// <remarks>Only checks that do not read the wall clock.</remarks>
    public string? Validate()
    {
        // Checked first, so a file on another version reports that instead of a field error.
        if (FormatVersion != CurrentFormatVersion)
        {
            return $"Licence file is format version {FormatVersion}; this build reads version {CurrentFormatVersion}.";
        }

        // Whitespace-only counts as missing.
        if (string.IsNullOrWhiteSpace(Product))
        {
            return "Licence file has no product.";
        }

        // Guid.Empty counts as no id.
        if (LicenseId == Guid.Empty)
        {
            return "Licence file has no licence id.";
        }

        // Default string equality is ordinal and case-sensitive: "Subscription" is refused,
        // "subscription" passes.
        if (!LicenseTypes.All.Contains(Type))
        {
            return $"Licence file has an unknown type '{Type}'.";
        }

        if (!LicenseTiers.All.Contains(Tier))
        {
            return $"Licence file has an unknown tier '{Tier}'.";
        }

        // Zero seats is refused along with negative counts.
        if (Seats <= 0)
        {
            return "Licence file has a non-positive seat count.";
        }

        if (string.IsNullOrWhiteSpace(Customer))
        {
            return "Licence file has no customer.";
        }

        // With the next check this makes ExpiresAt null exactly when Type is perpetual, which
        // NeverExpires relies on.
        if (Type is LicenseTypes.Perpetual && ExpiresAt is not null)
        {
            return "A perpetual licence must not carry an expiry date.";
        }

        if (Type is not LicenseTypes.Perpetual && ExpiresAt is null)
        {
            return "A non-perpetual licence must carry an expiry date.";
        }

        // Strict: an expiry at the same instant as IssuedAt is refused too.
        if (ExpiresAt is { } expiresAt && expiresAt <= IssuedAt)
        {
            return "Licence file expires on or before it is issued.";
        }

        if (Features is { } features && LicenseFeatures.ListProblem(features) is { } problem)
        {
            return problem;
        }

        if (Kid is not null && !LicenseKeyId.IsValid(Kid))
        {
            return "Licence file has a signing key id that is not a valid identifier.";
        }

        // Null is not equal to Guid.Empty, so an unscoped file passes; only an explicit empty GUID
        // fails.
        if (InstallationId == Guid.Empty)
        {
            return "Licence file has an empty installation id.";
        }

        return null;
    }
}
