using System.Threading.Channels;
using VelriNor.Server.Application.Sessions;

namespace VelriNor.Server.Application.Terminal;

/// <summary>One line of terminal output from the agent; <paramref name="IsError"/> marks standard error.</summary>
public record TerminalOutputDto(string Text, bool IsError);

/// <summary>
/// Relay for one terminal session: command lines flow console→agent through <see cref="Input"/>,
/// output flows agent→console through <see cref="Output"/>. Both are bounded and wait when full.
/// </summary>
public sealed class TerminalRelay : RelayBase
{
    private const int ChannelCapacity = 64;

    public TerminalRelay(string sessionToken, string computerId, Guid ownerUserId)
        : base(sessionToken, computerId, ownerUserId) { }

    public Channel<string> Input { get; } = Channel.CreateBounded<string>(
        new BoundedChannelOptions(ChannelCapacity) { FullMode = BoundedChannelFullMode.Wait });

    public Channel<TerminalOutputDto> Output { get; } = Channel.CreateBounded<TerminalOutputDto>(
        new BoundedChannelOptions(ChannelCapacity) { FullMode = BoundedChannelFullMode.Wait });

    protected override void CompleteChannels()
    {
        Input.Writer.TryComplete();
        Output.Writer.TryComplete();
    }
}
