namespace VelriNor.Server.Application.Licensing;

/// <summary>The result of applying a license — the new status, whether it was activated online, and a message for the user (S12).</summary>
public sealed record ApplyLicenseOutcome(LicenseStatus Status, bool ActivatedOnline, string Message);
