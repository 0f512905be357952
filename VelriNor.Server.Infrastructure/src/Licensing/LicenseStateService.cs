using VelriNor.Server.Application.Licensing;
using Microsoft.Extensions.DependencyInjection;

namespace VelriNor.Server.Infrastructure.Licensing;

/// <summary>
/// Holds the licence state so the request gate does not touch the database on every HTTP call
/// (ADR-047 §5). Evaluation is a lazy function of the stored inputs — which is what makes the grace
/// period cost nothing to maintain — so what is cached is the inputs, not the verdict; the verdict is
/// recomputed against the clock on read.
/// </summary>
public sealed class LicenseStateService : ILicenseState
{
    private static readonly TimeSpan HoldPollInterval = TimeSpan.FromSeconds(30);

    private readonly IServiceScopeFactory _scopes;
    private readonly LicensingOptions _options;
    private readonly TimeProvider _time;
    private readonly SemaphoreSlim _loadLock = new(1, 1);

    // Volatile rather than locked: a torn read is impossible for a reference, and the worst a stale
    // read can do is make one request race a pause we would have made a second later anyway.
    private volatile LicenseInputs? _inputs;

    public LicenseStateService(IServiceScopeFactory scopes, LicensingOptions options, TimeProvider time)
    {
        _scopes = scopes;
        _options = options;
        _time = time;
        EnrollmentLock = new SemaphoreSlim(1, 1);
    }

    public LicenseInputs? Inputs => _inputs;

    public SemaphoreSlim EnrollmentLock { get; }

    public async Task<LicenseStatus> GetAsync(CancellationToken ct = default)
    {
        // Only the first read goes to the database. Concurrent first reads queue on _loadLock, and
        // each one reloads.
        LicenseInputs? inputs = _inputs ?? await LoadAsync(ct);
        return LicenseEvaluator.Evaluate(inputs, _options, _time.GetUtcNow());
    }

    /// <summary>
    /// Always reloads from the database, bypassing the cached inputs.
    /// </summary>
    public async Task<LicenseStatus> RefreshAsync(CancellationToken ct = default) =>
        LicenseEvaluator.Evaluate(await LoadAsync(ct), _options, _time.GetUtcNow());

    /// <summary>
    /// Replaces the cached inputs without a database round trip. The next evaluation uses these
    /// inputs.
    /// </summary>
    public void Set(LicenseInputs inputs) => _inputs = inputs;

    public async Task WaitUntilOperationalAsync(CancellationToken ct)
    {
        while (true)
        {
            LicenseStatus status = await GetAsync(ct);
            // _inputs is non-null here, because GetAsync has just loaded it if it was empty.
            if (!status.IsExpired && LicenseRules.IsOperational(_inputs, _options, _time.GetUtcNow()))
                return;

            // Polls rather than subscribing, deliberately: this is a release valve and a first-run
            // edge, not a hot path, and a polling loop cannot be wedged by a missed signal. Thirty
            // seconds after kill-switch lift is perfectly good enough.
            await Task.Delay(HoldPollInterval, _time, ct);
        }
    }

    private async Task<LicenseInputs> LoadAsync(CancellationToken ct)
    {
        await _loadLock.WaitAsync(ct);
        try
        {
            using IServiceScope scope = _scopes.CreateScope();
            var manager = scope.ServiceProvider.GetRequiredService<LicenseManager>();

            LicenseInputs inputs = await manager.LoadAsync(ct);
            _inputs = inputs;
            return inputs;
        }
        finally
        {
            _loadLock.Release();
        }
    }
}
