using System.Threading.Channels;
using VelriNor.Server.Application.Sessions;

namespace VelriNor.Server.Application.FileTransfer;

/// <summary>
/// Relay for a single file-browser session. Requests
/// (<see cref="FileOpRequestDto"/>) flow through <see cref="Requests"/> and
/// results (<see cref="FileOpResultDto"/>) through <see cref="Results"/>.
/// Both channels are bounded at 16 messages and wait when full.
/// </summary>
public sealed class FileTransferRelay : RelayBase
{
    /// <summary>
    /// Once 16 messages are queued, WriteAsync waits for room, so a slow reader holds back the
    /// writer.
    /// </summary>
    private const int ChannelCapacity = 16;

    public Channel<FileOpRequestDto> Requests { get; } = Channel.CreateBounded<FileOpRequestDto>(
        new BoundedChannelOptions(ChannelCapacity) { FullMode = BoundedChannelFullMode.Wait });

    public Channel<FileOpResultDto> Results { get; } = Channel.CreateBounded<FileOpResultDto>(
        new BoundedChannelOptions(ChannelCapacity) { FullMode = BoundedChannelFullMode.Wait });

    public FileTransferRelay(string sessionToken, string computerId, Guid ownerUserId)
        : base(sessionToken, computerId, ownerUserId) { }

    protected override void CompleteChannels()
    {
        // TryComplete returns false instead of throwing if already completed, so repeat calls are
        // allowed; readers still receive queued messages before seeing completion.
        Requests.Writer.TryComplete();
        Results.Writer.TryComplete();
    }
}
