using VelriNor.Server.Application.Licensing;

namespace VelriNor.Server.Scheduler;

/// <summary>
/// The licence's regular online check: at start and then every <c>Licensing:OnlineCheckIntervalHours</c>.
/// An installation without a licence first asks the licence service for its trial.
/// </summary>
public sealed class LicenseMonitorService : ScopedIntervalService
{
    private readonly ILogger<LicenseMonitorService> _logger;
    private readonly TimeSpan _interval;

    public LicenseMonitorService(IServiceScopeFactory scopes, LicensingOptions options, ILogger<LicenseMonitorService> logger)
        : base(scopes, logger)
    {
        _logger = logger;
        _interval = TimeSpan.FromHours(Math.Max(1, options.OnlineCheckIntervalHours));
    }

    protected override TimeSpan Interval => _interval;

    public override async Task RunOnceAsync(IServiceProvider services, DateTimeOffset now, CancellationToken ct)
    {
        var manager = services.GetRequiredService<LicenseManager>();
        if (await manager.TryVendorTrialAsync(ct: ct) is string trial)
        {
            _logger.LogInformation("{Trial}", trial);
        }
        _logger.LogInformation("Licence online check: {Result}", await manager.RunOnlineCheckAsync(ct));
    }
}
