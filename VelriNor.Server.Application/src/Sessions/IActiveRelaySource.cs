namespace VelriNor.Server.Application.Sessions;

/// <summary>The live session relays – the source for the Sessions page's live relay table.</summary>
public interface IActiveRelaySource
{
    /// <summary>The computers that currently have at least one viewer task in flight (distinct), sorted.</summary>
    IReadOnlyList<string> ActiveComputerIds();
}

/// <summary>
/// Delivers pending-session invites from <c>ConnectPendingSession</c> to the computer's
/// long-lived agent stream task, waking it in well under the agent's 15s invite-poll cycle.
/// </summary>
public interface ISessionInviteNotifier
{
    /// <summary>Queues an invite for a computer and wakes anything subscribed to it.</summary>
    void Notify(string computerId, string sessionToken, string sessionType);

    /// <summary>Waits for invites for a computer until cancelled. Completes (rather than throwing on the normal cancellation path) when <paramref name="ct"/> fires.</summary>
    IAsyncEnumerable<SessionInviteDto> Subscribe(string computerId, CancellationToken ct);
}

/// <summary>
/// The phone relay's session store. Keyed by the server-issued session token, which is what
/// both sides quote to claim their end — the token alone carries no computer or user identity.
/// </summary>
public interface ISessionRelayStore
{
    /// <summary>
    /// The returned relay carries the token, and TryGet and Remove take only that token, never the
    /// computer or user, so the owner id kept on the relay is what ties it back to a user.
    /// </summary>
    SessionRelay CreateSession(string computerId, Guid ownerUserId);
    /// <summary>
    /// Read relay only when this returns true.
    /// </summary>
    bool TryGet(string sessionToken, out SessionRelay relay);
    void Remove(string sessionToken);
}
