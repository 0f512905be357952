namespace VelriNor.Server.Scheduler;

/// <summary>
/// Runs one pass of a background job in a fresh scope (the stores are scoped) at start and then
/// every <see cref="Interval"/>. A failed pass is logged and the next one runs as usual.
/// </summary>
public abstract class ScopedIntervalService : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger _logger;

    protected ScopedIntervalService(IServiceScopeFactory scopes, ILogger logger)
    {
        _scopes = scopes;
        _logger = logger;
    }

    protected abstract TimeSpan Interval { get; }

    /// <summary>One pass of the job; <paramref name="now"/> is passed in so a pass is testable.</summary>
    public abstract Task RunOnceAsync(IServiceProvider services, DateTimeOffset now, CancellationToken ct);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(Interval);
        do
        {
            try
            {
                await using var scope = _scopes.CreateAsyncScope();
                var now = scope.ServiceProvider.GetRequiredService<TimeProvider>().GetUtcNow();
                await RunOnceAsync(scope.ServiceProvider, now, stoppingToken);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogError(ex, "{Service} pass failed.", GetType().Name);
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
