using VelriNor.Server.Application.Sessions;
using VelriNor.Server.Application.Terminal;
using VelriNor.Server.Infrastructure.Sessions;

namespace VelriNor.Server.Infrastructure.Terminal;

/// <summary>
/// In-memory store for terminal relays. Shared sweep + active-source
/// machinery comes from <see cref="InMemoryRelayStore{T}"/>.
/// </summary>
public class InMemoryTerminalRelayStore : InMemoryRelayStore<TerminalRelay>, ITerminalRelayStore
{
    /// <summary>
    /// Called from CreateSession with a freshly generated token, so each terminal relay gets its
    /// own session key.
    /// </summary>
    protected override TerminalRelay NewRelay(string sessionToken, string computerId, Guid ownerUserId)
        => new(sessionToken, computerId, ownerUserId);
}
