using VelriNor.Server.Application.Computers;
using VelriNor.Server.Application.Licensing;
using VelriNor.Server.Domain;
using VelriNor.Shared.Security;
using VelriNor.Tests.Support;

namespace VelriNor.Tests.Infrastructure;

public class ComputerTests(PostgresDatabase database) : IClassFixture<PostgresDatabase>
{
    /// <summary>A computer as enrolment stores it (with a known agent token), in the given tenant.</summary>
    public static async Task<(Guid Id, string Token)> AddComputerAsync(PostgresDatabase database, string hostname, Guid? tenantId = null)
    {
        // Only the hash is stored. The plain token is returned so the test can act as the agent.
        var token = TokenHasher.GenerateToken();
        var computer = new Computer { TenantId = tenantId ?? PostgresDatabase.TenantId, Hostname = hostname, AgentTokenHash = TokenHasher.Hash(token) };
        // With needs a result type, so the lambda returns a throwaway true.
        await database.With<IComputerRepository, bool>(async r => { await r.AddAsync(computer); await r.SaveChangesAsync(); return true; });
        return (computer.Id, token);
    }

    [Fact]
    public async Task Enrolment_refuses_a_wrong_token_and_holds_to_the_licence()
    {
        // A wrong shared enrolment token is refused before any licence check.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            database.Send(new EnrollAgentCommand("pc-x", "Windows", "11", "wrong-token")));

        // The embedded licence key does not match its pin, so the server's licence reads as failing
        // verification and enrolment is refused within the seat check; nothing is stored.
        var refused = await Assert.ThrowsAsync<LicenseLimitException>(() =>
            database.Send(new EnrollAgentCommand("pc-x", "Windows", "11", PostgresDatabase.EnrollmentToken)));
        Assert.Contains("License expired", refused.Message);
        // The refused enrolment left no computer behind.
        Assert.DoesNotContain(await database.Send(new ListComputersQuery(PostgresDatabase.TenantId)), c => c.Hostname == "pc-x");
    }

    [Fact]
    public async Task Heartbeat_with_the_agent_token_brings_the_computer_online()
    {
        var (id, token) = await AddComputerAsync(database, "pc-heartbeat");

        // A wrong agent token makes the heartbeat return false instead of throwing.
        Assert.False(await database.Send(new HeartbeatCommand(id, "stolen-token", 10, 20, "2.0.0")));
        // The optional last argument is the reported IP address. It shows up in the list below.
        Assert.True(await database.Send(new HeartbeatCommand(id, token, 12.5f, 40f, "2.0.0", "192.0.2.10")));

        var summary = Assert.Single(await database.Send(new ListComputersQuery(PostgresDatabase.TenantId)), c => c.ComputerId == id);
        Assert.Equal((ComputerStatus.Online, "2.0.0", 12.5f, "192.0.2.10"), (summary.Status, summary.AgentVersion, summary.CpuPct, summary.IpAddress));
        var counts = await database.Send(new DashboardSummaryQuery(PostgresDatabase.TenantId));
        // Other tests in this class add computers to the same tenant, so only bounds can be
        // checked. At least this computer is online, and the total covers online plus offline.
        Assert.True(counts.OnlineCount >= 1 && counts.TotalCount >= counts.OnlineCount + counts.OfflineCount);
    }

    [Fact]
    public async Task Inventory_report_is_stored_and_replaced_and_shown_in_the_detail()
    {
        var (id, token) = await AddComputerAsync(database, "pc-inventory");
        // First report: two disks and one software entry.
        var disks = new List<DiskInfo> { new("C:", 500, 120.5), new("D:", 1000, 900) };
        var software = new List<SoftwareEntryInput> { new("Old App", "1.0", "Acme", new DateOnly(2024, 1, 2)) };
        Assert.True(await database.Send(new ReportInventoryCommand(id, token, "Ryzen 7", 8, 32768, disks, "Radeon", software)));

        // The second report replaces the first rather than merging with it. It has one disk, no
        // GPU and different software, and only it appears in the detail.
        Assert.True(await database.Send(new ReportInventoryCommand(id, token, "Ryzen 9", 16, 65536, disks[..1],
            null, [new SoftwareEntryInput("New App", "2.0", null, null)])));

        var detail = await database.Send(new GetComputerDetailQuery(id, PostgresDatabase.TenantId));
        Assert.NotNull(detail);
        Assert.Equal(("Ryzen 9", 16, 65536L), (detail.CpuModel, detail.CpuCores, detail.RamTotalMb));
        Assert.Equal(new DiskInfo("C:", 500, 120.5), Assert.Single(detail.Disks));
        Assert.Equal("New App", Assert.Single(detail.Software).Name);
        // Asked for under another tenant, the detail is null rather than this tenant's data.
        Assert.Null(await database.Send(new GetComputerDetailQuery(id, Guid.NewGuid())));
    }

    [Fact]
    public async Task Computer_list_is_per_tenant_and_stale_computers_go_offline()
    {
        // A fresh tenant, so its list holds exactly the one computer added here.
        var other = Guid.NewGuid();
        var (theirs, token) = await AddComputerAsync(database, "pc-other-tenant", other);
        Assert.True(await database.Send(new HeartbeatCommand(theirs, token, 1, 1, "2.0.0")));
        Assert.Single(await database.Send(new ListComputersQuery(other)));
        Assert.DoesNotContain(await database.Send(new ListComputersQuery(PostgresDatabase.TenantId)), c => c.ComputerId == theirs);

        // A cutoff one minute in the future makes every computer stale, including the one that
        // just sent a heartbeat.
        var marked = await database.With<IComputerRepository, IReadOnlyList<Computer>>(r => r.MarkStaleOfflineAsync(DateTimeOffset.UtcNow.AddMinutes(1)));

        Assert.Contains(marked, c => c.Id == theirs);
        Assert.Equal(ComputerStatus.Offline, Assert.Single(await database.Send(new ListComputersQuery(other))).Status);
    }
}
