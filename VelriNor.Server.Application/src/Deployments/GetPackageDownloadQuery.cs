using MediatR;

namespace VelriNor.Server.Application.Deployments;

/// <summary>
/// The file an agent downloads for a package it was asked to install. Null when the package is
/// unknown or the computer has no unfinished deployment of it.
/// </summary>
public record GetPackageDownloadQuery(Guid PackageId, Guid ComputerId) : IRequest<PackageDownload?>;

/// <summary>Where a package's bytes are, and the name to serve them under.</summary>
public record PackageDownload(string FilePath, string FileName);

public class GetPackageDownloadQueryHandler(IDeploymentRepository repository, IPackageFileStore files)
    : IRequestHandler<GetPackageDownloadQuery, PackageDownload?>
{
    public async Task<PackageDownload?> Handle(GetPackageDownloadQuery request, CancellationToken ct)
    {
        var package = await repository.FindPackageAsync(request.PackageId, ct);
        if (package is null) return null;

        // Only a computer with a deployment of this package still under way may fetch it.
        var statuses = await repository.ListTargetStatusesForPackageAsync(request.PackageId, request.ComputerId, ct);
        if (!statuses.Any(s => s is "queued" or "running" or "downloading" or "installing")) return null;

        return new PackageDownload(files.GetPath(package.Id, package.FileName), package.FileName);
    }
}
