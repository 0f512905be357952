using VelriNor.Server.Application.FileTransfer;
using VelriNor.Server.Infrastructure.Sessions;

namespace VelriNor.Server.Infrastructure.FileTransfer;

/// <summary>
/// In-memory store for file-transfer relays. Shared sweep + active-source
/// machinery comes from <see cref="InMemoryRelayStore{T}"/>.
/// </summary>
public class InMemoryFileTransferRelayStore : InMemoryRelayStore<FileTransferRelay>, IFileTransferRelayStore
{
    protected override FileTransferRelay NewRelay(string sessionToken, string computerId, Guid ownerUserId)
        => new(sessionToken, computerId, ownerUserId);
}
