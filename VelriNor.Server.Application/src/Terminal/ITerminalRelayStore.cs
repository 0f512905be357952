namespace VelriNor.Server.Application.Terminal;

/// <summary>The phone relay's session store – keyed by the server-issued session token.</summary>
public interface ITerminalRelayStore
{
    /// <summary>Creates a session for a computer, owned by a user; returns it.</summary>
    TerminalRelay CreateSession(string computerId, Guid ownerUserId);

    /// <summary>Looks up a session by its client-facing token; false when unknown or expired.</summary>
    bool TryGet(string sessionToken, out TerminalRelay relay);

    /// <summary>Ends a session.</summary>
    void Remove(string sessionToken);
}
