using MediatR;

namespace VelriNor.Server.Application.Deployments;

/// <summary>
/// Upload a new agent installer into the tenant's catalog.
/// <see cref="UploadPackageCommandHandler"/> checks the declared size,
/// sanitises the file name, checksums the bytes while writing them
/// (in <see cref="IPackageFileStore"/>), records the package through the
/// deployment repository, and drops an audit row.
/// The bytes are piped through in chunks so a large installer doesn't
/// need to be held in RAM.
/// </summary>
/// <param name="TenantId">Owning tenant.</param>
/// <param name="ActorUserId">Who uploaded it (for the audit trail).</param>
/// <param name="FileName">The file's name, as the uploader sent it.</param>
/// <param name="SizeBytes">How many bytes the uploader says they're sending.</param>
/// <param name="Content">The installer's bytes, in chunks.</param>
public record UploadPackageCommand(
    Guid TenantId,
    Guid? ActorUserId,
    string FileName,
    long SizeBytes,
    IAsyncEnumerable<ReadOnlyMemory<byte>> Content) : IRequest<UploadPackageResult>;
