namespace VelriNor.Server.Application.Licensing;

/// <summary>
/// Configuration for the licensing subsystem's MediatR pipeline + handlers.
/// Bound from appsettings.json `Licensing`. Online URL is the production
/// default; overridden per-environment.
/// </summary>
public sealed class LicensingOptions
{
    /// <summary>
    /// Must match the configuration section these options bind from; on a mismatch, the defaults
    /// below stay in effect.
    /// </summary>
    public const string SectionName = "Licensing";

    /// <summary>Days a fresh trial holds. Default 7.</summary>
    public int TrialDays { get; set; } = 7;

    /// <summary>Seats granted by a fresh trial. Default 25.</summary>
    public int TrialSeats { get; set; } = 25;

    /// <summary>Vendor licensing portal URL. Default production.</summary>
    public string OnlineCheckUrl { get; set; } = "https://licence.vendor.example";

    /// <summary>Hours between periodic online license checks. Default 24.</summary>
    public int OnlineCheckIntervalHours { get; set; } = 24;

}
