/*
 * Contract for reading license status and applying license text. It also fetches license history,
 * the installation id and the available plans.
 */
namespace VelriNor.Console.Services;

public interface ILicenseClient
{
    Task<LicenseStatusData> GetStatusAsync(CancellationToken ct = default);
    Task<ApplyLicenseResult> ApplyAsync(string licenseText, CancellationToken ct = default);
    Task<IReadOnlyList<LicenseHistoryItem>> GetHistoryAsync(CancellationToken ct = default);
    Task<string> GetInstallationIdAsync(CancellationToken ct = default);
    Task<IReadOnlyList<LicensePlanItem>> GetPlansAsync(CancellationToken ct = default);
}
