using Google.Protobuf;
using Grpc.Core;
using VelriNor.Console.Services;
using VelriNor.Console.ViewModels;
using VelriNor.Console.ViewModels.Chat;
using VelriNor.Console.ViewModels.Pages;
using VelriNor.Console.ViewModels.Sessions;
using VelriNor.Shared.Contracts.Grpc;
using VelriNor.Tests.ConsoleServices;

namespace VelriNor.Tests.ConsoleViewModels.Computers;

/// <summary>The Computers and Remote sessions pages against the console test host (behind the licence gate), with
/// computers stored as enrolment stores them and their agent half played here over the agent RPCs.</summary>
[Collection(ConsoleServerCollection.Name)]
public class ComputersPageTests(ConsoleServerHost server)
{
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(20);

    private sealed class Windows : ISessionWindows, IShellNavigator
    {
        public List<string> Opened { get; } = [];
        public void OpenRemoteSession(string computerId, string hostname) => Opened.Add($"remote {computerId} {hostname}");
        public void OpenVoiceCall(string computerId, string peerName) => Opened.Add($"call {computerId} {peerName}");
        public void Navigate(Type page, string? computerId) => Opened.Add($"{page.Name} {computerId}");
    }

    private sealed record Agent(string Id, string Token, ConsoleServerHost.Operator Console)
    {
        public Metadata Headers => new() { { "computer-id", Id }, { "agent-token", Token } };
        private CallInvoker Calls => Console.Channel.GetCallInvoker();

        public Task HeartbeatAsync() => new AgentRegistryService.AgentRegistryServiceClient(Calls)
            .HeartbeatAsync(new HeartbeatRequest { ComputerId = Id, AgentToken = Token, CpuPct = 5, RamPct = 6, AgentVersion = "2.0.0" }).ResponseAsync;

        public async Task PublishThumbnailAsync(params byte[] jpeg)
        {
            using var publish = new ThumbnailService.ThumbnailServiceClient(Calls).PublishThumbnails(Headers);
            await publish.RequestStream.WriteAsync(new ThumbnailFrame { JpegPayload = ByteString.CopyFrom(jpeg) });
            await publish.RequestStream.CompleteAsync();
            await publish;
        }

        public AsyncServerStreamingCall<AgentCommand> WatchCommands() =>
            new AgentCommandService.AgentCommandServiceClient(Calls).WatchCommands(new WatchCommandsRequest(), Headers);

        public Task ReportAsync(string commandId) => new AgentCommandService.AgentCommandServiceClient(Calls)
            .ReportCommandResultAsync(new CmdResult { CommandId = commandId, Succeeded = true }, Headers).ResponseAsync;
    }

    private async Task<Agent> ComputerAsync(string hostname)
    {
        var console = await server.Connect().SignedInAsync();
        var (id, token) = await Infrastructure.ComputerTests.AddComputerAsync(server.Database, hostname);
        return new Agent(id.ToString(), token, console);
    }

    private static async Task EventuallyAsync(Func<bool> done, Func<Task>? meanwhile = null)
    {
        var until = DateTime.UtcNow + Patience;
        while (!done())
        {
            Assert.True(DateTime.UtcNow < until, "Timed out waiting for the page.");
            if (meanwhile is not null)
                await meanwhile();
            await Task.Delay(200);
        }
    }

    private static ComputersViewModel Computers(Agent agent, Windows windows)
    {
        var channel = agent.Console.Channel;
        return new ComputersViewModel(new ComputerDirectoryClient(channel), new ThumbnailClient(channel), new AgentCommandClient(channel), windows);
    }

    [Fact]
    public async Task Computers_page_shows_the_named_computers_detail_follows_its_heartbeats_and_connects()
    {
        var agent = await ComputerAsync("pc-page-detail");
        await new AgentRegistryService.AgentRegistryServiceClient(agent.Console.Channel.GetCallInvoker()).ReportInventoryAsync(new InventoryReport
        {
            ComputerId = agent.Id, AgentToken = agent.Token,
            Hardware = new HardwareInfo { CpuModel = "Ryzen 7", CpuCores = 8, RamTotalMb = 16384, Gpu = "Radeon", Disks = { new DiskInfo { Name = "C:", SizeGb = 500, FreeGb = 125 } } },
            Software = { new SoftwareEntry { Name = "Notepad++", Version = "8.6", Publisher = "Don Ho" } },
        });
        var windows = new Windows();
        var page = Computers(agent, windows);

        await page.OnNavigatedToAsync(agent.Id);

        Assert.Equal(agent.Id, page.SelectedComputer?.ComputerId);
        await EventuallyAsync(() => page.Detail is not null);
        var detail = page.Detail!;
        Assert.Equal(("pc-page-detail", "Ryzen 7", "8", "16 GB"), (detail.Hostname, detail.Cpu, detail.Cores, detail.Ram));
        var disk = Assert.Single(detail.Disks);
        Assert.Equal(("C:", "125 GB free of 500 GB", 0.75), (disk.Name, disk.SizeText, disk.UsedFraction));
        Assert.Equal("Notepad++", Assert.Single(detail.Software).Name);

        // A computer enrolled while the page is open joins it, and both follow their heartbeats.
        var later = await ComputerAsync("pc-page-later");
        await EventuallyAsync(() => page.Computers.ToArray().Any(c => c.ComputerId == later.Id && c.Status == "online")
                                    && page.SelectedComputer!.Status == "online",
            async () => { await agent.HeartbeatAsync(); await later.HeartbeatAsync(); });
        Assert.Contains(page.Thumbnails.ToArray(), card => card.Computer.ComputerId == later.Id);

        page.ConnectCommand.Execute(null);
        Assert.Equal($"remote {agent.Id} pc-page-detail", Assert.Single(windows.Opened));
        page.OnNavigatedFrom();
    }

    [Fact]
    public async Task A_card_shows_the_agents_latest_thumbnail_while_watched_and_again_after_a_stop()
    {
        var agent = await ComputerAsync("pc-page-thumb");
        var card = new ThumbnailCardViewModel(new ComputerRowViewModel(new ComputerRow(agent.Id, "pc-page-thumb", "online", "", "", "", null, 0, 0, "")),
            new ThumbnailClient(agent.Console.Channel));
        await agent.PublishThumbnailAsync(1, 2);

        card.StartWatching();
        card.StartWatching();
        await EventuallyAsync(() => card.Frame is [1, 2]);

        card.StopWatching();
        card.StopWatching();
        await agent.PublishThumbnailAsync(3, 4);
        card.StartWatching();
        await EventuallyAsync(() => card.Frame is [3, 4]);
        card.StopWatching();
    }

    [Theory]
    [InlineData(BulkAction.Lock, "lock", "PowerAction Lock")]
    [InlineData(BulkAction.Restart, "restart", "PowerAction Restart")]
    [InlineData(BulkAction.ShutDown, "shut down", "PowerAction Shutdown")]
    [InlineData(BulkAction.BlockUsb, "block USB", "Restriction DisableUsb")]
    [InlineData(BulkAction.AllowUsb, "allow USB", "Restriction EnableUsb")]
    public async Task A_bulk_action_reaches_each_selected_agent_as_its_command_and_their_answers_are_counted(
        BulkAction action, string verb, string expected)
    {
        var agent = await ComputerAsync($"pc-bulk-{verb.Replace(' ', '-')}");
        var page = Computers(agent, new Windows());
        await page.OnNavigatedToAsync(null);
        using var commands = agent.WatchCommands();
        var bulk = page.BulkActions;

        await bulk.RunAsync(BulkAction.Lock);
        Assert.Null(bulk.StatusMessage);  // nothing selected, nothing sent
        page.Thumbnails.Single(card => card.Computer.ComputerId == agent.Id).IsSelected = true;
        Assert.Equal((true, 1), (bulk.HasSelection, bulk.SelectedCount));

        var run = bulk.RunAsync(action);
        Assert.True(await commands.ResponseStream.MoveNext(CancellationToken.None).WaitAsync(Patience));
        var command = commands.ResponseStream.Current;
        Assert.Equal(expected, command.KindCase switch
        {
            AgentCommand.KindOneofCase.PowerAction => $"PowerAction {command.PowerAction.Action}",
            AgentCommand.KindOneofCase.Restriction => $"Restriction {command.Restriction.Action}",
            _ => $"{command.KindCase} {command.ShowMessage.Text}",
        });
        await agent.ReportAsync(command.CommandId);
        await run.WaitAsync(Patience);

        Assert.Equal($"{char.ToUpper(verb[0])}{verb[1..]} sent to 1: 1 done.", bulk.StatusMessage);
        Assert.Equal(verb, BulkActionsViewModel.Describe(action));
        bulk.ClearSelectionCommand.Execute(null);
        Assert.Equal((false, false), (bulk.HasSelection, page.Computers.Single(c => c.ComputerId == agent.Id).IsSelected));
        page.OnNavigatedFrom();
    }

    [Fact]
    public async Task Remote_sessions_shows_online_computers_unless_told_and_opens_connect_chat_and_call()
    {
        var online = await ComputerAsync("pc-wall-online");
        var offline = await ComputerAsync("pc-wall-offline");
        await online.HeartbeatAsync();
        var windows = new Windows();
        var channel = online.Console.Channel;
        var page = new RemoteSessionsViewModel(new ComputerDirectoryClient(channel), new ThumbnailClient(channel),
            new AgentCommandClient(channel), windows, windows);

        await page.OnNavigatedToAsync(null);

        var card = Assert.Single(page.Items, c => c.Computer.ComputerId == online.Id);
        Assert.DoesNotContain(page.Items, c => c.Computer.ComputerId == offline.Id);
        Assert.True(page.OnlineSessionCount >= 1 && page.SessionCount >= page.OnlineSessionCount + 1);
        page.OnlineOnly = false;
        Assert.Contains(page.Items, c => c.Computer.ComputerId == offline.Id);
        Assert.Equal(page.SessionCount, page.Items.Count);

        page.ConnectCommand.Execute(card);
        page.ChatCommand.Execute(card);
        page.CallCommand.Execute(card);
        Assert.Equal([$"remote {online.Id} pc-wall-online", $"{nameof(ChatPageViewModel)} {online.Id}", $"call {online.Id} pc-wall-online"], windows.Opened);
        page.OnNavigatedFrom();
    }

    [Fact]
    public async Task The_setup_dialog_reports_what_the_server_answers_for_the_agent_setup()
    {
        var console = await server.Connect().SignedInAsync();
        var dialog = new ComputerSetupDialogViewModel(new AgentSetupClient(console.Channel, console.Tokens));
        using var file = new MemoryStream();

        // The test host serves no setup file (the server's own start refuses it behind its licence gate).
        Assert.False(await dialog.DownloadAsync(file, ComputerSetupDialogViewModel.SuggestedFileName));

        Assert.Equal("Download failed: No agent setup has been published on the server yet.", dialog.StatusText);
        Assert.False(dialog.IsDownloading);
    }
}
