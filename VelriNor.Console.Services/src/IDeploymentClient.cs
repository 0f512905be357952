/*
 * Contract for creating script or installer deployments aimed at a list of computer ids. It also
 * lists existing deployments and uploads a package file while reporting progress.
 */
namespace VelriNor.Console.Services;

public interface IDeploymentClient
{
    Task<string> CreateDeploymentAsync(string name, string packageType, string script, IReadOnlyList<string> computerIds, CancellationToken ct = default);
    Task<string> CreateInstallerDeploymentAsync(string name, string packageId, string arguments, IReadOnlyList<string> computerIds, CancellationToken ct = default);
    Task<IReadOnlyList<DeploymentSummaryData>> ListDeploymentsAsync(CancellationToken ct = default);
    Task<UploadedPackageData> UploadPackageAsync(string filePath, IProgress<double> progress, CancellationToken ct = default);
}
