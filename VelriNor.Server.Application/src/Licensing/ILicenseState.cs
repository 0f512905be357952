namespace VelriNor.Server.Application.Licensing;

/// <summary>
/// The effective license state. <see cref="GetAsync"/> serves a cached result so it's cheap for
/// every caller; <see cref="RefreshAsync"/> forces a fresh evaluation.
///
/// <para>
/// Also holds the one-shot <em>trial request</em> and <em>activation</em> inputs
/// (<see cref="Inputs"/>/<see cref="Set"/>) that the next vendor contact sends.
/// </para>
/// </summary>
public interface ILicenseState
{
    /// <summary>
    /// Cheap but possibly stale; after activation or a license change, call RefreshAsync so callers
    /// see the new state.
    /// </summary>
    Task<LicenseStatus> GetAsync(CancellationToken ct = default);

    Task<LicenseStatus> RefreshAsync(CancellationToken ct = default);

    /// <summary>The one-shot trial-request / activation inputs the next contact sends.</summary>
    LicenseInputs? Inputs { get; }

    /// <summary>Registers (or clears) the inputs the next contact sends.</summary>
    void Set(LicenseInputs inputs);

    /// <summary>
    /// Completes once this server holds an operational license state.
    /// <paramref name="ct"/> cancels the wait.
    /// </summary>
    Task WaitUntilOperationalAsync(CancellationToken ct);

    /// <summary>
    /// Serialises seat claims against the seat pool, so two concurrent connections don't both
    /// claim the last free seat.
    /// </summary>
    SemaphoreSlim EnrollmentLock { get; }
}
