namespace VelriNor.Server.Application.VoiceCalls;

/// <summary>The phone relay's session store – keyed by the server-issued call token.</summary>
public interface IVoiceCallRelayStore
{
    /// <summary>Creates a call session for a computer, owned by a user; returns it.</summary>
    VoiceCallRelay CreateSession(string computerId, Guid ownerUserId);

    /// <summary>Looks up a session by its client-facing token; false when unknown or expired.</summary>
    bool TryGet(string sessionToken, out VoiceCallRelay relay);

    /// <summary>Ends a session.</summary>
    void Remove(string sessionToken);
}
