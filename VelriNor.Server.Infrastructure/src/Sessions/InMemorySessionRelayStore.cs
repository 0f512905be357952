using VelriNor.Server.Application.Sessions;

namespace VelriNor.Server.Infrastructure.Sessions;

/// <summary>
/// In-process holders for remote-assistance sessions. Implicitly single-node: no session state is persisted,
/// the relay is ephemeral.
/// </summary>
public class InMemorySessionRelayStore : InMemoryRelayStore<SessionRelay>, ISessionRelayStore
{
    /// <summary>
    /// Supplies the session relay type, built from the token, computer id and owner user id given.
    /// </summary>
    protected override SessionRelay NewRelay(string sessionToken, string computerId, Guid ownerUserId) =>
        new(sessionToken, computerId, ownerUserId);
}
