using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using VelriNor.Agent.Core;
using VelriNor.Agent.Grpc;
using VelriNor.Agent.Inventory;
using VelriNor.Server.Application.Computers;
using VelriNor.Server.Application.ServerSettings;
using VelriNor.Server.Domain;
using VelriNor.Shared.Contracts.Grpc;
using VelriNor.Tests.ConsoleServices;
using VelriNor.Tests.Infrastructure;
using VelriNor.Tests.Support;

namespace VelriNor.Tests.Agent;

/// <summary>
/// The agent's start (AgentHost) with its folder in a temporary directory, against the server's services on a
/// loopback HTTPS port without the licence gate (<see cref="ConsoleServerHost"/>, which reports no active certificate,
/// so a heartbeat names only the pending pin).
/// </summary>
[Collection(Collection)]
public sealed class AgentStartTests(ConsoleServerHost server) : IClassFixture<ConsoleServerHost>, IDisposable
{
    /// <summary>The agent's tests run one at a time: its folder (<see cref="AgentInstaller.ConfigDir"/>) is one for the process.</summary>
    public const string Collection = "Agent";

    private readonly AgentRun _agent = new(server);

    public void Dispose() => _agent.Dispose();

    private async Task<ComputerSummaryDto?> ComputerAsync(Guid id)
        => (await server.Database.Handle<ListComputersQuery, IReadOnlyList<ComputerSummaryDto>>(new(PostgresDatabase.TenantId)))
            .SingleOrDefault(c => c.ComputerId == id);

    [Fact]
    public async Task Start_upgrades_the_address_and_unwraps_the_token_before_they_are_read()
    {
        // An http:// address would fail against the HTTPS port; a token left wrapped would be refused as invalid.
        using var host = _agent.Start(server.Address.Replace("https://", "http://"), server.Pin,
            AgentDataProtection.Protect(PostgresDatabase.EnrollmentToken));

        Assert.Equal(PostgresDatabase.EnrollmentToken, host.Services.GetRequiredService<IConfiguration>()["Agent:EnrollmentToken"]);
        Assert.Contains(server.Address, File.ReadAllText(AgentInstaller.ConfigPath));
        // The token is taken, so enrolment reaches the licence, which fails verification here: refused, reported, nothing kept.
        await _agent.UntilLoggedAsync("Enrolment refused (Unknown): Exception was thrown by handler.");
        Assert.False(_agent.Logged("Invalid enrollment token."));
        Assert.False(File.Exists(Path.Combine(_agent.Dir, "state.json")));
        await host.StopAsync();
    }

    [Fact]
    public async Task A_wrong_enrolment_token_is_refused_with_the_servers_message()
    {
        using var host = _agent.Start(enrollmentToken: "wrong-token");
        await _agent.UntilLoggedAsync("Enrolment refused (Unauthenticated): Invalid enrollment token.");
        Assert.False(host.Services.GetRequiredService<AgentState>().IsEnrolled);
        await host.StopAsync();
    }

    [Fact]
    public async Task A_kept_identity_heartbeats_online_takes_the_servers_pins_and_survives_a_restart()
    {
        var id = Guid.Parse(await _agent.AddComputerAsync("agent-pc"));
        await server.Database.With<IServerSettingsStore, ServerSetting>(s => s.UpdateAsync(x => x.PendingCertificatePin = server.Pin));
        var computers = (await server.Database.Handle<ListComputersQuery, IReadOnlyList<ComputerSummaryDto>>(new(PostgresDatabase.TenantId))).Count;

        using (var host = _agent.Start(pins: server.Pin + ",retired-pin"))
        {
            await _agent.UntilAsync(async () => (await ComputerAsync(id))?.Status == ComputerStatus.Online);
            var state = host.Services.GetRequiredService<AgentState>();
            await _agent.UntilAsync(() => state.Pins.SequenceEqual([server.Pin]));
            Assert.NotNull(state.Policy);
            await host.StopAsync();
        }
        // Silent past the threshold: the server's offline sweep marks it offline.
        await server.Database.With<IComputerRepository, IReadOnlyList<Computer>>(r => r.MarkStaleOfflineAsync(DateTimeOffset.UtcNow.AddMinutes(1)));
        Assert.Equal(ComputerStatus.Offline, (await ComputerAsync(id))!.Status);

        // Restarted with only the retired installer pin: the kept identity and the heartbeat's pin carry it.
        using (var host = _agent.Start(pins: "retired-pin"))
        {
            await _agent.UntilAsync(async () => (await ComputerAsync(id))?.Status == ComputerStatus.Online);
            await host.StopAsync();
        }
        Assert.False(_agent.Logged("Enrolment"));
        Assert.Equal(computers, (await server.Database.Handle<ListComputersQuery, IReadOnlyList<ComputerSummaryDto>>(new(PostgresDatabase.TenantId))).Count);
    }

    [Fact]
    public async Task Inventory_snapshots_are_mapped_to_the_report_the_server_takes()
    {
        var (id, token) = await ComputerTests.AddComputerAsync(server.Database, "inventory-pc");
        var report = AgentWorker.ToReport(id.ToString(), token,
            new HardwareSnapshot("Test CPU", 8, 16384, [new DiskSnapshot("C:", 237.5, 80.1)], Gpu: null),
            [new SoftwareItem("Editor", "2.0", null, new DateOnly(2024, 3, 5)), new SoftwareItem("Tool", null, "Maker", null)]);

        Assert.Equal(("", 1, 8), (report.Hardware.Gpu, report.Hardware.Disks.Count, report.Hardware.CpuCores));
        Assert.Equal(["2.0||2024-03-05", "|Maker|"], report.Software.Select(s => $"{s.Version}|{s.Publisher}|{s.InstalledDate}"));

        var channel = new AgentChannelFactory(server.Address, () => [server.Pin]).GetChannel();
        Assert.True((await new AgentRegistryService.AgentRegistryServiceClient(channel).ReportInventoryAsync(report)).Success);
        var detail = await server.Database.Handle<GetComputerDetailQuery, ComputerDetailDto?>(new(id, PostgresDatabase.TenantId));
        Assert.Equal(("C:", new DateOnly(2024, 3, 5)), (detail!.Disks.Single().Name, detail.Software.Single(s => s.Name == "Editor").InstalledAt));
    }
}
