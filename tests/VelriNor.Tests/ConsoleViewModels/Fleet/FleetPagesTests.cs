using System.Net;
using System.Net.Sockets;
using Grpc.Core;
using LiveChartsCore.SkiaSharpView;
using Microsoft.Extensions.DependencyInjection;
using NSubstitute;
using VelriNor.Console.Services;
using VelriNor.Console.ViewModels;
using VelriNor.Console.ViewModels.Pages;
using VelriNor.Console.ViewModels.Sessions;
using VelriNor.Server.Application.Computers;
using VelriNor.Server.Grpc;
using VelriNor.Shared.Contracts.Grpc;
using VelriNor.Tests.ConsoleServices;
using VelriNor.Tests.Support;

namespace VelriNor.Tests.ConsoleViewModels.Fleet;

/// <summary>The fleet pages' view models against the server's services (<see cref="ConsoleServerHost"/>, behind the licence gate),
/// with computers stored as enrolment stores them and reporting as their agent does.</summary>
[Collection(ConsoleServerCollection.Name)]
public class FleetPagesTests(ConsoleServerHost server)
{
    /// <summary>
    /// One computer's agent side. Each request names the computer by its id and token, so these
    /// calls can go over the console's channel.
    /// </summary>
    private sealed record Agent(string Id, string Token, AgentRegistryService.AgentRegistryServiceClient Registry)
    {
        public Task Heartbeat(float cpu) => Registry.HeartbeatAsync(new HeartbeatRequest
            { ComputerId = Id, AgentToken = Token, CpuPct = cpu, RamPct = 50, AgentVersion = "2.0.0" }).ResponseAsync;

        public Task Says(string text) => Registry.SendUserMessageAsync(new UserMessageRequest
            { ComputerId = Id, AgentToken = Token, Text = text }).ResponseAsync;
    }

    /// <summary>
    /// Adds a computer the way enrolment stores it and returns a signed-in console with that
    /// computer's agent. Without a cpu value the agent never heartbeats and the computer stays
    /// offline; the offline monitoring case relies on this.
    /// </summary>
    private async Task<(ConsoleServerHost.Operator Console, Agent Agent)> ComputerAsync(string hostname, float? cpu = null)
    {
        var console = await server.Connect().SignedInAsync();
        var (id, token) = await Infrastructure.ComputerTests.AddComputerAsync(server.Database, hostname);
        var agent = new Agent(id.ToString(), token, new AgentRegistryService.AgentRegistryServiceClient(console.Channel.GetCallInvoker()));
        if (cpu is { } value) await agent.Heartbeat(value);
        return (console, agent);
    }

    /// <summary>
    /// Polls every 200 ms and fails after 150 rounds (30 000 ms of delays). `meanwhile` runs before
    /// each wait, so the heartbeat is resent until the page sees it. If the condition already
    /// holds, neither the wait nor `meanwhile` runs.
    /// </summary>
    private static async Task Until(Func<bool> condition, Func<Task>? meanwhile = null)
    {
        // Only the delays are counted, so time spent in `meanwhile` can push the real wait past 30
        // s.
        for (var waited = 0; !condition(); waited += 200)
        {
            Assert.True(waited < 30_000, "timed out");
            if (meanwhile is not null) await meanwhile();
            await Task.Delay(200);
        }
    }

    [Fact]
    public async Task Dashboard_shows_the_fleet_figures_the_trend_and_open_alerts_and_acknowledges_one()
    {
        var (console, agent) = await ComputerAsync("dash-pc", cpu: 30);
        await agent.Says("Dashboard check");
        // The trend sample's first figure, 40, is the last point the health chart must show.
        server.Services.GetRequiredService<IFleetTrendStore>().AddSample(PostgresDatabase.TenantId, 40, 60);
        var alerts = new AlertClient(console.Channel);
        var dashboard = new DashboardClient(console.Channel);
        var vm = new DashboardViewModel(dashboard, alerts);

        await vm.OnNavigatedToAsync(null);
        vm.OnNavigatedFrom();

        // Other tests on the shared server add computers too, so the expected figures are read
        // from the server rather than fixed.
        var summary = await dashboard.GetSummaryAsync();
        Assert.Equal([$"{summary.OnlineCount}", $"{summary.OfflineCount}", $"{summary.TotalCount}", $"{summary.ActiveSessions}"],
            vm.Kpis.Select(k => k.Value));
        Assert.True(vm.HasChartData);
        Assert.Equal(40, ((LineSeries<double>)vm.HealthSeries.First()).Values!.Last());
        var row = Assert.Single(vm.Alerts, a => a.Message.Contains("Dashboard check"));
        Assert.Equal(("dash-pc", agent.Id, "User message"), (row.Hostname, row.ComputerId, row.AlertType));

        await vm.AcknowledgeCommand.ExecuteAsync(row);

        Assert.DoesNotContain(row, vm.Alerts);
        // The acknowledgement must reach the server, not just leave the page's list.
        Assert.DoesNotContain((await alerts.ListAlertsAsync(200, unacknowledgedOnly: true)).Alerts, a => a.AlertId == row.AlertId);
        Assert.Null(vm.ErrorMessage);
    }

    [Fact]
    public async Task Monitoring_follows_the_fleet_live_filters_it_and_acknowledges_alerts()
    {
        var (console, online) = await ComputerAsync("mon-online", cpu: 10);
        var (_, offline) = await ComputerAsync("mon-offline");
        await online.Says("Monitoring check");
        var vm = new MonitoringViewModel(new ComputerDirectoryClient(console.Channel), new AlertClient(console.Channel));

        await vm.OnNavigatedToAsync(null);

        Assert.Contains(vm.Computers, c => c.Hostname == "mon-offline");
        var row = Assert.Single(vm.Computers, c => c.Hostname == "mon-online");
        // TotalCount matches the list only before any filter is set.
        Assert.Equal(vm.Computers.Count, vm.TotalCount);
        vm.OnlineOnly = true;
        Assert.Equal(vm.OnlineCount, vm.Computers.Count);
        Assert.DoesNotContain(vm.Computers, c => c.Hostname == "mon-offline");
        // Upper-case search text still matches the lower-case hostnames.
        vm.SearchText = "MON-";
        Assert.Equal(["mon-online"], vm.Computers.Select(c => c.Hostname));

        // Heartbeats reach the page over the watch stream: new figures, and a computer coming online joins the filtered list.
        await Until(() => row.CpuPercent == 77, () => online.Heartbeat(77));
        // The list is copied before it is checked because the watch stream can change it
        // meanwhile. The offline computer's first heartbeat must bring it online and into the
        // OnlineOnly list.
        await Until(() => vm.Computers.ToArray().Any(c => c.Hostname == "mon-offline"), () => offline.Heartbeat(5));

        var alert = Assert.Single(vm.Alerts, a => a.Message.Contains("Monitoring check"));
        await vm.AcknowledgeCommand.ExecuteAsync(alert);
        Assert.DoesNotContain(alert, vm.Alerts);
        vm.ShowAcknowledged = true;
        Assert.True(Assert.Single(vm.Alerts, a => a.AlertId == alert.AlertId).IsAcknowledged);

        // Once the page is left its watch stops.
        vm.OnNavigatedFrom();
        // Had the watch still been running, this heartbeat would move the row off 77 within the
        // delay.
        await online.Heartbeat(3);
        await Task.Delay(1500);
        Assert.Equal(77, row.CpuPercent);
    }

    [Fact]
    public async Task Reports_exports_every_computer_as_csv_with_formula_cells_defused()
    {
        // A hostname starting with '=' would run as a formula when the CSV is opened in a
        // spreadsheet.
        var (console, _) = await ComputerAsync("=HYPERLINK(\"x\")", cpu: 1);
        var vm = new ReportsViewModel(new ComputerDirectoryClient(console.Channel));

        var lines = (await vm.BuildComputersCsvAsync()).Split("\r\n");

        Assert.Equal(ReportsViewModel.Header, lines[0]);
        var line = Assert.Single(lines, l => l.Contains("HYPERLINK"));
        // The formula cell is defused by a leading apostrophe inside the quotes, with the inner
        // quotes doubled.
        Assert.StartsWith("\"'=HYPERLINK(\"\"x\"\")\",\"online\",", line);
        Assert.EndsWith("Z\"", line);
    }

    [Fact]
    public async Task Inventory_shows_the_reported_hardware_disks_and_filtered_software_and_exports_it()
    {
        var (console, agent) = await ComputerAsync("inv-pc", cpu: 1);
        var report = new InventoryReport
        {
            ComputerId = agent.Id, AgentToken = agent.Token,
            Hardware = new HardwareInfo { CpuModel = "Ryzen 9", CpuCores = 16, RamTotalMb = 65536, Gpu = "Radeon",
                Disks = { new DiskInfo { Name = "C:", SizeGb = 500, FreeGb = 100 }, new DiskInfo { Name = "D:", SizeGb = 500, FreeGb = 400 } } },
            Software =
            {
                new SoftwareEntry { Name = "Zeta Tool", Version = "1.0", Publisher = "Acme", InstalledDate = "2024-01-02" },
                new SoftwareEntry { Name = "Alpha App", Version = "2.0", Publisher = "Initech" },
            },
        };
        await agent.Registry.ReportInventoryAsync(report);
        var vm = new InventoryViewModel(new ComputerDirectoryClient(console.Channel));

        await vm.OnNavigatedToAsync(agent.Id);
        await Until(() => vm.Detail is not null);

        var detail = vm.Detail!;
        Assert.Equal("inv-pc", vm.SelectedComputer!.Hostname);
        Assert.Equal(("Ryzen 9", "16 cores", "64 GB", "Radeon"), (detail.Hardware.Cpu, detail.Hardware.Cores, detail.Hardware.Ram, detail.Hardware.Gpu));
        // Used percent is (size − free) / size: (500 − 100) / 500 = 80 and (500 − 400) / 500 = 20.
        Assert.Equal([80d, 20d], detail.Disks.Select(d => d.UsedPercent));
        // Across both disks 500 GB of 1000 GB is free, so 50% is used.
        Assert.Equal((50d, "500 GB free of 1000 GB"), (detail.LocalDiskUsagePercent, detail.LocalDiskUsageSummary));
        Assert.Equal(["Alpha App", "Zeta Tool"], detail.FilteredSoftware.Select(s => s.Name));

        detail.SoftwareQuery = "acme";

        // The query matches the publisher regardless of case, and only the matching row is
        // exported.
        Assert.Equal("Name,Version,Publisher,Installed\r\n\"Zeta Tool\",\"1.0\",\"Acme\",\"2024-01-02\"\r\n", detail.BuildSoftwareCsv());
    }

    [Fact]
    public async Task Network_scanner_lists_the_live_loopback_host_and_reports_a_range_it_cannot_read()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Only the listener's own port is probed, so exactly one open port is expected.
        var vm = new NetworkScannerViewModel(new NetworkScanner([port])) { Range = "127.0.0.1" };

        await vm.ScanCommand.ExecuteAsync(null);

        var host = Assert.Single(vm.Results);
        Assert.Equal("127.0.0.1", host.IpAddress);
        Assert.Equal([port], host.OpenPorts);
        Assert.Equal((1, 1, false, true, false), (vm.LiveHostCount, vm.OpenPortCount, vm.IsScanning, vm.HasResults, vm.ShowEmptyState));
        Assert.Null(vm.ErrorMessage);

        // A range with three octets cannot be read. The error must name it, and the earlier
        // results must be cleared.
        vm.Range = "127.0.1";
        await vm.ScanCommand.ExecuteAsync(null);

        Assert.Empty(vm.Results);
        Assert.Contains("127.0.1", vm.ErrorMessage);
    }

    [Fact]
    public async Task A_call_the_licence_refuses_shows_the_servers_reason_and_a_missing_permission_locks_the_page()
    {
        var expired = new RpcException(new Status(StatusCode.FailedPrecondition, LicenseEnforcementInterceptor.ExpiredMessage));
        var denied = new RpcException(new Status(StatusCode.PermissionDenied, "no"));
        var directory = Substitute.For<IComputerDirectoryClient>();
        // ReturnsForAnyArgs makes every call fail the same way, whatever the arguments.
        directory.ListComputersAsync(default).ReturnsForAnyArgs(Task.FromException<IReadOnlyList<ComputerRow>>(expired));
        var dashboard = Substitute.For<IDashboardClient>();
        dashboard.GetSummaryAsync(default).ReturnsForAnyArgs(Task.FromException<DashboardSummaryData>(expired));
        var alerts = Substitute.For<IAlertClient>();
        // Alerts are denied rather than expired, so the two kinds of refusal can be told apart per
        // page.
        alerts.ListAlertsAsync(default, default, default).ReturnsForAnyArgs(Task.FromException<(IReadOnlyList<AlertItemData>, int)>(denied));

        var dashboardPage = new DashboardViewModel(dashboard, alerts);
        var monitoringPage = new MonitoringViewModel(directory, alerts);
        var inventoryPage = new InventoryViewModel(directory);
        var (thumbnails, commands, windows) = (Substitute.For<IThumbnailClient>(), Substitute.For<IAgentCommandClient>(), Substitute.For<ISessionWindows>());
        var computersPage = new ComputersViewModel(directory, thumbnails, commands, windows);
        var sessionsPage = new RemoteSessionsViewModel(directory, thumbnails, commands, windows, Substitute.For<IShellNavigator>());
        await dashboardPage.OnNavigatedToAsync(null);
        await monitoringPage.OnNavigatedToAsync(null);
        await inventoryPage.OnNavigatedToAsync(null);
        await computersPage.OnNavigatedToAsync(null);
        await sessionsPage.OnNavigatedToAsync(null);
        monitoringPage.OnNavigatedFrom();

        Assert.All(new[] { dashboardPage.ErrorMessage, monitoringPage.ErrorMessage, inventoryPage.ErrorMessage, computersPage.ErrorMessage, sessionsPage.ErrorMessage },
            m => Assert.Equal(LicenseEnforcementInterceptor.ExpiredMessage, m));
        // Only Monitoring, whose alert list is denied, locks. The dashboard also lists alerts but
        // stays unlocked.
        Assert.Equal((false, true, false, false), (dashboardPage.IsLocked, monitoringPage.IsLocked, inventoryPage.IsLocked, computersPage.IsLocked));
    }
}
