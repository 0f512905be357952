/*
 * Holds one session's two message channels on top of RelayBase, with screen frames and control
 * messages kept apart, and closes both writers when the base class calls CompleteChannels.
 */
using System.Threading.Channels;

namespace VelriNor.Server.Application.Sessions;

public sealed class SessionRelay(string sessionToken, string computerId, Guid ownerUserId)
    : RelayBase(sessionToken, computerId, ownerUserId)
{
    /// <summary>
    /// A capacity of one with DropOldest means writers never wait: a new frame replaces any unread
    /// one, so readers see only the latest.
    /// </summary>
    public Channel<ScreenFrameDto>   Frames  { get; } = Channel.CreateBounded<ScreenFrameDto>(
        new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropOldest });

    public Channel<ControlMessageDto> Control { get; } = Channel.CreateUnbounded<ControlMessageDto>();

    protected override void CompleteChannels()
    {
        // TryComplete returns false instead of throwing on a writer that is already complete, so
        // repeated calls stay harmless.
        Frames.Writer.TryComplete();
        Control.Writer.TryComplete();
    }
}
