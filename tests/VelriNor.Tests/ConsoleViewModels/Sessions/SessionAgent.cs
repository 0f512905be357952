using Avalonia.Headless;
using Grpc.Core;
using VelriNor.Console.Services;
using VelriNor.Shared.Contracts.Grpc;
using VelriNor.Tests.ConsoleServices;

namespace VelriNor.Tests.ConsoleViewModels.Sessions;

/// <summary>
/// A signed-in console and a stored computer whose agent half is played here over the agent RPCs, as
/// ConsoleRelayTests do: it watches for session invites and claims each with its agent token.
/// </summary>
internal sealed class SessionAgent(
    ConsoleServerHost.Operator console, string computerId, string agentToken, AsyncServerStreamingCall<SessionInvite> invites)
    : IDisposable
{
    public static readonly TimeSpan Patience = TimeSpan.FromSeconds(15);

    public ConsoleServerHost.Operator Console => console;
    public string ComputerId => computerId;
    public CallInvoker Calls => console.Channel.GetCallInvoker();

    public static async Task<SessionAgent> StartAsync(ConsoleServerHost server, string hostname)
    {
        var console = await server.Connect().SignedInAsync();
        var (id, token) = await Infrastructure.ComputerTests.AddComputerAsync(server.Database, hostname);
        var invites = new SessionBrokerService.SessionBrokerServiceClient(console.Channel.GetCallInvoker())
            .WatchSessionRequests(new WatchSessionRequestsRequest { ComputerId = id.ToString(), AgentToken = token });

        // Invites reach only a watch already in place: ask for sessions until one arrives.
        var sessions = new RemoteSessionClient(console.Channel, console.Session);
        var first = invites.ResponseStream.MoveNext(CancellationToken.None);
        while (await Task.WhenAny(first, Task.Delay(200)) != first)
            await sessions.RequestSessionAsync(id.ToString(), "terminal");
        Assert.True(await first);
        return new SessionAgent(console, id.ToString(), token, invites);
    }

    /// <summary>The headers that claim the agent's half of a session.</summary>
    public Metadata Headers(string sessionToken) => new()
    {
        { "session-token", sessionToken }, { "computer-id", computerId }, { "agent-token", agentToken },
    };

    /// <summary>The token of the next invite of <paramref name="sessionType"/>.</summary>
    public async Task<string> InviteAsync(string sessionType)
    {
        do Assert.True(await invites.ResponseStream.MoveNext(CancellationToken.None).WaitAsync(Patience));
        while (invites.ResponseStream.Current.SessionType != sessionType);
        return invites.ResponseStream.Current.SessionToken;
    }

    /// <summary>The computer's user writes in chat.</summary>
    public Task SayAsync(string text) => new AgentRegistryService.AgentRegistryServiceClient(Calls)
        .SendUserMessageAsync(new UserMessageRequest { ComputerId = computerId, AgentToken = agentToken, Text = text }).ResponseAsync;

    public static async Task UntilAsync(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow + Patience;
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out.");
            await Task.Delay(50);
        }
    }

    /// <summary>Runs <paramref name="test"/> on the UI thread of Avalonia's headless platform, as the windows run their view models.</summary>
    public static async Task OnUiThreadAsync(Func<Task> test)
    {
        using var ui = HeadlessUnitTestSession.StartNew(typeof(Avalonia.Application));
        await ui.Dispatch(async () => { await test(); return true; }, CancellationToken.None);
    }

    public void Dispose() => invites.Dispose();
}
