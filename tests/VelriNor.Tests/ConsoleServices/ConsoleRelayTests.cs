using Grpc.Core;
using VelriNor.Console.Services;
using VelriNor.Shared.Contracts.Grpc;

namespace VelriNor.Tests.ConsoleServices;

/// <summary>The console's terminal client through the server's relay, with the agent's half played here over the agent
/// RPC (headers session-token, computer-id, agent-token); the real agent's sessions are tested in Agent/AgentSessionTests.</summary>
[Collection(ConsoleServerCollection.Name)]
public class ConsoleRelayTests(ConsoleServerHost server)
{
    /// <summary>
    /// Bounds every wait on a stream, so a message that never arrives fails the test instead of
    /// hanging it.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Signs the console in and enrolls a computer. The third item builds the agent's headers for
    /// whatever session token the console is given.
    /// </summary>
    private async Task<(ConsoleServerHost.Operator Console, string ComputerId, Func<string, Metadata> Agent)> ComputerAsync(string hostname)
    {
        var console = await server.Connect().SignedInAsync();
        var (id, agentToken) = await Infrastructure.ComputerTests.AddComputerAsync(server.Database, hostname);
        return (console, id.ToString(), token => new Metadata
        {
            { "session-token", token }, { "computer-id", id.ToString() }, { "agent-token", agentToken },
        });
    }

    private static async Task<T> NextAsync<T>(IAsyncStreamReader<T> stream)
    {
        // A stream that ends fails the assertion. One that stays silent past Patience throws
        // TimeoutException from WaitAsync.
        Assert.True(await stream.MoveNext(CancellationToken.None).WaitAsync(Patience));
        return stream.Current;
    }

    [Fact]
    public async Task Terminal_commands_reach_the_agent_and_its_output_reaches_the_console()
    {
        var (console, computerId, agent) = await ComputerAsync("pc-terminal");
        var terminal = new TerminalClient(console.Channel, new RemoteSessionClient(console.Channel, console.Session));
        var token = await terminal.RequestSessionAsync(computerId);

        await using var shell = terminal.OpenSession(token);
        // The agent side joins with the same token the console received, which is how the relay
        // pairs the two ends.
        using var agentSide = new TerminalService.TerminalServiceClient(console.Channel.GetCallInvoker()).PublishTerminal(agent(token));
        await shell.SendCommandAsync("hostname");
        await agentSide.RequestStream.WriteAsync(new TerminalOutput { Text = "pc-terminal" });

        Assert.Equal("hostname", (await NextAsync(agentSide.ResponseStream)).CommandLine);
        await using var output = shell.Output.GetAsyncEnumerator();
        Assert.True(await output.MoveNextAsync().AsTask().WaitAsync(Patience));
        Assert.Equal(new TerminalOutputData("pc-terminal", false), output.Current);
    }
}
