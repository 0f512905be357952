/*
 * Stores installation-wide licensing state in one row whose Id defaults to 1. The installation and
 * trial licence ids are random at construction. The nullable fields hold a vendor-trial answer
 * time, a revoked licence id, a clock high-water mark with its MAC, and the last online check.
 */
namespace VelriNor.Server.Domain;

public class LicensingState
{
    public const int SingletonId = 1;

    public int Id { get; set; } = SingletonId;

    public Guid InstallationId { get; set; } = Guid.NewGuid();

    public Guid TrialLicenseId { get; set; } = Guid.NewGuid();

    /// <summary>Start of the evaluation trial.</summary>
    public DateTimeOffset TrialStartedAt { get; set; }

    public DateTimeOffset? VendorTrialAnsweredAt { get; set; }

    public Guid? RevokedLicenseId { get; set; }

    public DateTimeOffset? ClockHighWater { get; set; }

    /// <summary>MAC over ClockHighWater.</summary>
    public string? ClockHighWaterMac { get; set; }

    /// <summary>Last online-check time.</summary>
    public DateTimeOffset? LastOnlineCheckAt { get; set; }

    /// <summary>Last online-check outcome.</summary>
    public string? LastOnlineCheckResult { get; set; }
}
