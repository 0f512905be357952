using VelriNor.Server.Application.VoiceCalls;
using VelriNor.Server.Infrastructure.Sessions;

namespace VelriNor.Server.Infrastructure.VoiceCalls;

/// <summary>
/// Single-node, in-memory voice-call relay pairing store built on the shared <see cref="InMemoryRelayStore{TRelay}" />.
/// </summary>
public class InMemoryVoiceCallRelayStore : InMemoryRelayStore<VoiceCallRelay>, IVoiceCallRelayStore
{
    /// <summary>
    /// Hands the shared relay store the voice-call relay type, passing all three arguments through
    /// unchanged.
    /// </summary>
    protected override VoiceCallRelay NewRelay(string sessionToken, string computerId, Guid ownerUserId)
        => new(sessionToken, computerId, ownerUserId);
}
