using System.IO.Pipes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using VelriNor.Agent.SessionHost;
using VelriNor.Console.Services;
using VelriNor.Console.ViewModels.Pages;
using VelriNor.Server.Application.AgentCommands;
using VelriNor.Server.Application.Chat;
using VelriNor.Server.Domain;
using VelriNor.Shared.Contracts.Grpc;
using VelriNor.Tests.ConsoleServices;
using VelriNor.Tests.Support;

namespace VelriNor.Tests.Agent;

/// <summary>
/// Commands and chat through the real agent (AgentHost, its desktop stand-in on a writer and a pipe of the test's)
/// against the console test host, sent as the console sends them. AgentInstaller.ConfigDir is one folder for the whole
/// process, so these run in AgentStartTests' collection, one at a time.
/// </summary>
[Collection(AgentStartTests.Collection)]
public sealed class AgentCommandTests(ConsoleServerHost server) : IClassFixture<ConsoleServerHost>, IAsyncLifetime
{
    private readonly AgentRun _agent = new(server);
    /// <summary>
    /// This writer is the desktop's screen; the test reads what the agent showed from it.
    /// </summary>
    private readonly StringWriter _screen = new();
    /// <summary>
    /// The test writes the user's typing into this pipe; the agent's desktop reads the client end.
    /// </summary>
    private readonly AnonymousPipeServerStream _keyboard = new(PipeDirection.Out);
    private IHost? _host;

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // The host is null when a test fails before StartAsync.
        if (_host is not null)
        {
            // The agent is stopped first, so it is no longer running when its keyboard pipe and
            // its run are disposed.
            await _host.StopAsync();
            _host.Dispose();
        }
        _keyboard.Dispose();
        _agent.Dispose();
    }

    private async Task<(string Id, ConsoleServerHost.Operator Console)> StartAsync(string hostname)
    {
        var id = await _agent.AddComputerAsync(hostname);
        _host = _agent.Start(desktop: new SessionDesktop(_screen,
            new StreamReader(new AnonymousPipeClientStream(PipeDirection.In, _keyboard.ClientSafePipeHandle))));
        return (id, await server.Connect().SignedInAsync());
    }

    private string Screen
    {
        // The screen is read under a lock on the writer, because the agent writes to it while the
        // test polls.
        get { lock (_screen) return _screen.ToString(); }
    }

    [Fact]
    public async Task A_message_from_the_bulk_bar_shows_on_the_desktop_and_is_counted_done()
    {
        var (id, console) = await StartAsync("agent-message-pc");
        var row = new ComputerRowViewModel(new ComputerRow(id, "agent-message-pc", "online", "", "", "", null, 0, 0, "")) { IsSelected = true };
        var bulk = new BulkActionsViewModel(new AgentCommandClient(console.Channel), () => [row]);

        // Title and text are padded on purpose; the screen must show them trimmed.
        await bulk.SendMessageAsync(" IT ", "Printer is back ");

        Assert.Equal("Message sent to 1: 1 done.", bulk.StatusMessage);
        Assert.Contains("[message] IT: Printer is back", Screen);
    }

    [Fact]
    public async Task A_chat_line_is_shown_and_marked_delivered_and_the_users_reply_is_stored()
    {
        var (id, console) = await StartAsync("agent-chat-pc");
        var chat = new ChatClient(console.Channel);

        var sent = await chat.SendMessageAsync(id, "Is the printer working?");
        // The reply is typed only once the message is on screen, so it answers that message.
        await _agent.UntilAsync(() => Screen.Contains(": Is the printer working?"));
        // leaveOpen keeps the pipe usable after this writer is disposed.
        using (var keyboard = new StreamWriter(_keyboard, leaveOpen: true))
            await keyboard.WriteLineAsync("Yes, thanks");

        IReadOnlyList<ChatMessage> history = [];
        // Two messages means the sent line plus the user's reply.
        await _agent.UntilAsync(async () => (history = await server.Database.With<IChatRepository, IReadOnlyList<ChatMessage>>(
            r => r.GetHistoryAsync(PostgresDatabase.TenantId, Guid.Parse(id), null, 10))).Count == 2);
        Assert.NotNull(history.Single(m => m.Id.ToString() == sent.Id).DeliveredAt);
        Assert.Equal("Yes, thanks", history.Single(m => m.Direction == ChatDirection.In).Text);
    }

    [Fact]
    public async Task Blocking_usb_off_windows_is_reported_failed_with_its_reason()
    {
        var (id, console) = await StartAsync("agent-usb-pc");

        var result = await new AgentCommandClient(console.Channel).SendAndWaitAsync(id,
            new AgentCommand { Restriction = new RestrictionCommand { Action = RestrictionActionType.DisableUsb } }, TimeSpan.FromSeconds(20));

        // These tests run off Windows, so the restriction must come back failed with the OS named.
        Assert.Equal("failed", result?.Status);
        Assert.StartsWith("USB drives are blocked and allowed on Windows only; this computer runs ", result!.Message);
    }

    [Fact]
    public async Task The_command_stream_is_reopened_after_a_drop()
    {
        var (id, console) = await StartAsync("agent-drop-pc");
        // A command the server can't read fails its stream in the middle, as a dropped connection would.
        server.Services.GetRequiredService<IAgentCommandQueue>().Enqueue(new QueuedAgentCommand(
            Guid.NewGuid(), PostgresDatabase.TenantId, Guid.Parse(id), "show_message", [0xFF], DateTimeOffset.UtcNow));
        // The test waits for the agent to log the drop, so the next command can only arrive on a
        // reopened stream.
        await _agent.UntilLoggedAsync("WatchCommands dropped");

        var result = await new AgentCommandClient(console.Channel).SendAndWaitAsync(id,
            new AgentCommand { ShowMessage = new CmdShowMessage { Title = "IT", Text = "Back again" } }, TimeSpan.FromSeconds(20));

        // Success here shows the stream came back after the unreadable command.
        Assert.Equal(("succeeded", "Shown."), (result?.Status, result?.Message));
    }
}
