using System.Threading.Channels;
using VelriNor.Server.Application.Sessions;

namespace VelriNor.Server.Application.VoiceCalls;

/// <summary>
/// Two-way audio relay of one call. Writers never wait: when a reader falls behind, the oldest
/// chunks are dropped, so the call stays live rather than lagging.
/// </summary>
public sealed class VoiceCallRelay : RelayBase
{
    private const int ChannelCapacity = 50;

    public VoiceCallRelay(string sessionToken, string computerId, Guid ownerUserId)
        : base(sessionToken, computerId, ownerUserId) { }

    /// <summary>Agent → console audio.</summary>
    public Channel<AudioChunkDto> ToConsole { get; } = Channel.CreateBounded<AudioChunkDto>(
        new BoundedChannelOptions(ChannelCapacity) { FullMode = BoundedChannelFullMode.DropOldest });

    /// <summary>Console → agent audio.</summary>
    public Channel<AudioChunkDto> ToAgent { get; } = Channel.CreateBounded<AudioChunkDto>(
        new BoundedChannelOptions(ChannelCapacity) { FullMode = BoundedChannelFullMode.DropOldest });

    protected override void CompleteChannels()
    {
        ToConsole.Writer.TryComplete();
        ToAgent.Writer.TryComplete();
    }
}
