namespace VelriNor.Server.Domain;

public class License
{
    public Guid Id { get; private set; } = Guid.NewGuid();

    /// <summary>
    /// Separate from the row Id; nothing here stops several rows sharing one LicenseId.
    /// </summary>
    public required Guid LicenseId { get; set; }

    /// <summary>Verbatim licence text as issued.</summary>
    public required string LicenseText { get; set; }

    public required string Product { get; set; }
    /// <summary>
    /// Empty rather than null when no address is given.
    /// </summary>
    public string Email { get; set; } = string.Empty;
    public required string Customer { get; set; }
    public required string Type { get; set; }
    public required string Tier { get; set; }
    public int Seats { get; set; }

    public DateTimeOffset IssuedAt { get; set; }
    /// <summary>
    /// Null means no expiry is recorded.
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; set; }
    public DateTimeOffset? SupportUntil { get; set; }
    public Guid? InstallationId { get; set; }

    /// <summary>When this row was recorded as applied. Distinct from IssuedAt.</summary>
    public DateTimeOffset AppliedAt { get; set; } = DateTimeOffset.UtcNow;
    public string AppliedBy { get; set; } = string.Empty;

    /// <summary>One of LicenseSources; defaults to "manual".</summary>
    public string Source { get; set; } = LicenseSources.Manual;

    public Guid? AppliedByUserId { get; set; }

    /// <summary>True for the licence currently in force.</summary>
    public bool IsCurrent { get; set; }
}

/// <summary>
/// The values License.Source is meant to hold.
/// </summary>
public static class LicenseSources
{
    public const string Manual = "manual";
    public const string Activated = "activated";
    public const string ReplacedOnline = "replaced_online";
    public const string VendorTrial = "vendor_trial";
}
