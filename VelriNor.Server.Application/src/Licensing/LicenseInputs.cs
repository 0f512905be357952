using VelriNor.Server.Domain;
using VelriNor.Shared.Licensing;

namespace VelriNor.Server.Application.Licensing;

/// <summary>
/// Snapshot of the deployment's licensing posture, held by <see cref="ILicenseState"/>.
/// Decision strategies take this as their sole input — no side effects,
/// synchronous evaluation. <see cref="Document"/> is null for unlicensed or trial-expired.
/// </summary>
public sealed record LicenseInputs(
    LicensingState State,
    LicenseDocument? Document,
    int SeatsUsed,
    bool TamperDetected,
    string? TamperReason,
    bool ClockRollbackDetected,
    LicenseTrustedKey? SigningKey = null)
{
    /// <summary>
    /// Zero seats, no document and every detection flag false. It is created once, and every access
    /// returns that same instance.
    /// </summary>
    public static LicenseInputs Empty { get; } = new(
        new LicensingState(),
        Document: null,
        SeatsUsed: 0,
        TamperDetected: false,
        TamperReason: null,
        ClockRollbackDetected: false,
        SigningKey: null);
}
