/*
 * Contract for a disposable, cached license status. It can be refreshed, set directly or polled on
 * an interval, and it raises Changed.
 */
namespace VelriNor.Console.Services;

public interface ILicenseStatusMonitor : IDisposable
{
    LicenseStatusData? Current { get; }
    event Action? Changed;
    Task<LicenseStatusData?> RefreshAsync(CancellationToken ct = default);
    Task<LicenseStatusData?> GetAsync(TimeSpan maxAge, CancellationToken ct = default);
    void Set(LicenseStatusData status);
    void Start(TimeSpan interval);
}
