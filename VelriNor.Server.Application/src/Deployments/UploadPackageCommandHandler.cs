/*
 * Takes a streamed installer upload and rejects declared sizes below one byte or above 2 GB. It
 * writes the bytes to the package store under a fresh id, which returns the byte count and
 * SHA-256. A count that differs from the declared size deletes the stored file before anything is
 * recorded. Only after that does it add the package row, then an audit entry.
 */
using VelriNor.Server.Application.Auditing;
using VelriNor.Server.Domain;
using MediatR;

namespace VelriNor.Server.Application.Deployments;

public class UploadPackageCommandHandler : IRequestHandler<UploadPackageCommand, UploadPackageResult>
{
    private IPackageFileStore _store;
    private IDeploymentRepository _repository;
    private IAuditLogger _auditLogger;

    public UploadPackageCommandHandler(
        IPackageFileStore store,
        IDeploymentRepository repository,
        IAuditLogger auditLogger)
    {
        _store = store;
        _repository = repository;
        _auditLogger = auditLogger;
    }

    public async Task<UploadPackageResult> Handle(
        UploadPackageCommand request,
        CancellationToken ct)
    {
        // The cleaned name, not the one sent, is what gets stored, recorded, audited and returned.
        var cleanName = DeploymentPackageRules.SanitizeFileName(request.FileName);

        if (request.SizeBytes <= 0)
            throw new ArgumentException("The installer is empty.");

        // 2147483648 is 2 GiB (2 × 1024³); an installer of exactly that size passes, one byte more
        // is rejected.
        if (request.SizeBytes > 2147483648L)
            throw new ArgumentException("Installers larger than 2 GB can't be uploaded.");

        // The id is made here so the stored file, the repository row and the audit entry all share
        // it.
        var packageId = Guid.NewGuid();
        var (savedBytes, sha256) = await _store.SaveAsync(
            packageId, cleanName, request.Content, request.SizeBytes, ct);

        // A short upload is not a whole installer.
        if (savedBytes != request.SizeBytes)
        {
            _store.Delete(packageId);
            throw new ArgumentException("The upload ended before the whole installer arrived.");
        }

        await _repository.AddPackageAsync(new DeploymentPackage
        {
            Id = packageId,
            TenantId = request.TenantId,
            FileName = cleanName,
            SizeBytes = savedBytes,
            Sha256 = sha256,
            UploadedBy = request.ActorUserId,
        }, ct);

        await _auditLogger.LogAsync(
            request.TenantId, request.ActorUserId,
            "deployment.package_upload", "deployment_package", packageId,
            new { fileName = cleanName, sizeBytes = savedBytes, sha256 },
            ct);

        return new UploadPackageResult(packageId, cleanName, savedBytes, sha256);
    }
}
