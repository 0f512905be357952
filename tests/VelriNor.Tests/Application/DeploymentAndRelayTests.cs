using System.Threading.Channels;
using VelriNor.Server.Application.Computers;
using VelriNor.Server.Application.Deployments;
using VelriNor.Server.Application.FileTransfer;
using VelriNor.Server.Application.Sessions;
using VelriNor.Server.Application.Terminal;
using VelriNor.Server.Application.VoiceCalls;
using VelriNor.Server.Domain;
using static VelriNor.Tests.Application.LicensingRulesTests;

namespace VelriNor.Tests.Application;

/// <summary>Package file names, deployment creation and package download, relay join timeout and teardown.</summary>
public class DeploymentAndRelayTests
{
    /// <summary>
    /// Only the last segment after either kind of slash survives. Invalid and control characters
    /// are dropped, and trailing dots and spaces are trimmed. A name left empty or made of dots
    /// only is rejected.
    /// </summary>
    [Theory]
    [InlineData("setup.exe", "setup.exe")]
    [InlineData(@"C:\Users\me\Downloads\Setup 1.2.msi", "Setup 1.2.msi")]
    [InlineData("../../etc/agent.msi", "agent.msi")]
    [InlineData("in<stall>er?.exe", "installer.exe")]
    [InlineData("tab\there\u0001.exe", "tabhere.exe")]
    [InlineData("trailing.exe. . ", "trailing.exe")]
    [InlineData("", null)]
    [InlineData("folder/", null)]
    [InlineData("..", null)]
    [InlineData("???", null)]
    public void Package_file_names_are_reduced_to_a_safe_last_segment(string given, string? expected)
    {
        // A null expectation means the name must be rejected with ArgumentException, not reduced
        // to an empty string.
        if (expected is null) Assert.Throws<ArgumentException>(() => DeploymentPackageRules.SanitizeFileName(given));
        else Assert.Equal(expected, DeploymentPackageRules.SanitizeFileName(given));
    }

    /// <summary>
    /// Shared by every test in the class; each run draws a fresh id.
    /// </summary>
    private static readonly Guid Tenant = Guid.NewGuid();

    [Fact]
    public async Task Creating_a_deployment_stores_it_once_per_target_and_pushes_the_job_to_each()
    {
        var repo = new FakeDeployments();
        var package = repo.AddPackage(Tenant);
        var notifier = new RecordingNotifier();
        var audit = new RecordingAudit();
        // Two matches the distinct targets below, so the repeated id must not make the handler
        // expect three computers in the tenant.
        var handler = new CreateDeploymentCommandHandler(repo, new TenantComputers(knownInTenant: 2), notifier, audit);
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();

        var id = await handler.Handle(new CreateDeploymentCommand("Install", "msi", "msiexec /i", [a, b, a], Tenant, Guid.NewGuid(), package.Id, "/qn"), default);

        var (deployment, targets) = Assert.Single(repo.Added);
        Assert.Equal((id, Tenant, (Guid?)package.Id), (deployment.Id, deployment.TenantId, deployment.PackageId));
        // Duplicates collapse, keeping first-seen order.
        Assert.Equal(new[] { a, b }, targets);
        // One push per distinct target, keyed by the computer id as a string.
        Assert.Equal(new[] { a.ToString(), b.ToString() }, notifier.Jobs.Select(j => j.ComputerId));
        // Every job carries the package id, name, hash and size along with the command, type and
        // arguments.
        Assert.All(notifier.Jobs, j => Assert.Equal(
            new DeploymentJobDto(id.ToString(), "msiexec /i", "msi", package.Id.ToString(), package.FileName, package.Sha256, "/qn", package.SizeBytes), j.Job));
        // One audit entry for the deployment, not one per target.
        Assert.Equal(new[] { "deployment.create" }, audit.Actions);
    }

    /// <summary>
    /// Each case has exactly one fault. With false, one of two targets is outside the tenant; with
    /// true, the package is in another tenant while both targets are known. Either fault must stop
    /// the deployment before anything is stored or pushed.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task A_package_or_targets_outside_the_tenant_fail_the_whole_deployment(bool foreignPackage)
    {
        var repo = new FakeDeployments();
        var package = repo.AddPackage(foreignPackage ? Guid.NewGuid() : Tenant);
        var notifier = new RecordingNotifier();
        var handler = new CreateDeploymentCommandHandler(repo, new TenantComputers(knownInTenant: foreignPackage ? 2 : 1), notifier, new RecordingAudit());

        await Assert.ThrowsAsync<KeyNotFoundException>(() => handler.Handle(
            new CreateDeploymentCommand("Install", "msi", "", [Guid.NewGuid(), Guid.NewGuid()], Tenant, Guid.NewGuid(), package.Id), default));
        Assert.Empty(repo.Added);
        Assert.Empty(notifier.Jobs);
    }

    /// <summary>
    /// The package is served while any target for it on the computer is queued, running or
    /// downloading. No rows, or only finished rows, refuse it.
    /// </summary>
    [Theory]
    [InlineData(new string[0], false)]
    [InlineData(new[] { "queued" }, true)]
    [InlineData(new[] { "running" }, true)]
    [InlineData(new[] { "succeeded", "downloading" }, true)]
    [InlineData(new[] { "succeeded", "failed" }, false)]
    public async Task A_package_is_served_only_to_a_computer_with_its_deployment_under_way(string[] statuses, bool served)
    {
        var repo = new FakeDeployments();
        var package = repo.AddPackage(Tenant);
        // The fake returns these statuses for every package and computer, so the unknown package
        // below is refused on the package lookup alone.
        repo.Statuses = statuses;
        var handler = new GetPackageDownloadQueryHandler(repo, new FakeFiles());

        var download = await handler.Handle(new GetPackageDownloadQuery(package.Id, Guid.NewGuid()), default);
        // An unknown package id yields null whatever the statuses say.
        var unknown = await handler.Handle(new GetPackageDownloadQuery(Guid.NewGuid(), Guid.NewGuid()), default);

        Assert.Null(unknown);
        // The download path is whatever the file store builds from the package id and the stored
        // file name.
        Assert.Equal(served ? new PackageDownload($"/packages/{package.Id}/{package.FileName}", package.FileName) : null, download);
    }

    // ---- Relays -------------------------------------------------------------------

    public static TheoryData<string> RelayKinds => new() { "screen", "file", "terminal", "voice" };

    /// <summary>
    /// Drain counts what is left in both directions and ends only once both channels are completed.
    /// Write queues one message in one direction and reports whether the channel took it.
    /// </summary>
    private static (RelayBase Relay, Func<Task<int>> Drain, Func<bool> Write) NewRelay(string kind)
    {
        var owner = Guid.NewGuid();
        switch (kind)
        {
            case "screen":
                var s = new SessionRelay("t", "pc", owner);
                // The two readers are drained one after the other, so the second count starts only
                // after the first channel completes.
                return (s, async () => await Count(s.Frames.Reader) + await Count(s.Control.Reader),
                    () => s.Control.Writer.TryWrite(new KeyboardControlDto(13, true)));
            case "file":
                var f = new FileTransferRelay("t", "pc", owner);
                return (f, async () => await Count(f.Requests.Reader) + await Count(f.Results.Reader),
                    () => f.Requests.Writer.TryWrite(new ListDirectoryRequestDto("C:\\")));
            case "terminal":
                var t = new TerminalRelay("t", "pc", owner);
                return (t, async () => await Count(t.Input.Reader) + await Count(t.Output.Reader),
                    () => t.Input.Writer.TryWrite("dir"));
            default:
                var v = new VoiceCallRelay("t", "pc", owner);
                return (v, async () => await Count(v.ToAgent.Reader) + await Count(v.ToConsole.Reader),
                    () => v.ToAgent.Writer.TryWrite(new AudioChunkDto([1], 8000, 1)));
        }
    }

    /// <summary>
    /// Reads until the channel is completed, so it does not return for a channel still open.
    /// </summary>
    private static async Task<int> Count<T>(ChannelReader<T> reader)
    {
        var n = 0;
        await foreach (var _ in reader.ReadAllAsync()) n++;
        return n;
    }

    [Theory]
    [MemberData(nameof(RelayKinds))]
    public void A_relay_is_overdue_only_while_a_half_is_missing_after_the_join_timeout(string kind)
    {
        var (relay, _, _) = NewRelay(kind);
        // One second either side of CreatedAt plus JoinTimeout; the exact boundary is not pinned.
        var late = relay.CreatedAt + RelayBase.JoinTimeout + TimeSpan.FromSeconds(1);

        Assert.False(relay.IsJoinOverdue(relay.CreatedAt + RelayBase.JoinTimeout - TimeSpan.FromSeconds(1)));
        Assert.True(relay.IsJoinOverdue(late));

        // The agent half alone is not enough: the relay stays overdue until the console joins too.
        relay.MarkAgentJoined();
        Assert.NotNull(relay.AgentJoinedAt);
        Assert.True(relay.IsJoinOverdue(late));

        relay.MarkConsoleJoined();
        // With both halves joined the relay is not overdue, and an overdue check expires nothing
        // by itself.
        Assert.False(relay.IsJoinOverdue(late));
        Assert.False(relay.IsExpired);
    }

    [Theory]
    [MemberData(nameof(RelayKinds))]
    public async Task Expiring_a_relay_tears_it_down_and_completes_both_directions(string kind)
    {
        var (relay, drain, write) = NewRelay(kind);
        // One message is queued before expiry; the drained total of one shows it survives the
        // teardown.
        Assert.True(write());

        // Expiry alone must set IsExpired, cancel Teardown and complete the writers.
        relay.Expire();

        Assert.True(relay.IsExpired);
        Assert.True(relay.Teardown.IsCancellationRequested);
        Assert.False(write());
        // What was queued before the teardown is still delivered, then both directions end.
        Assert.Equal(1, await drain().WaitAsync(TimeSpan.FromSeconds(5)));
    }

    // ---- Fakes of the application layer's own ports -----------------------------------------------

    private sealed class FakeDeployments : IDeploymentRepository
    {
        private readonly List<DeploymentPackage> _packages = [];
        public List<(Deployment, IReadOnlyList<Guid>)> Added { get; } = [];
        /// <summary>
        /// Empty by default, which means no target is under way.
        /// </summary>
        public IReadOnlyList<string> Statuses { get; set; } = [];

        public DeploymentPackage AddPackage(Guid tenantId)
        {
            var package = new DeploymentPackage { TenantId = tenantId, FileName = "agent.msi", SizeBytes = 42, Sha256 = "abc" };
            _packages.Add(package);
            return package;
        }

        /// <summary>
        /// Stores the target list exactly as the handler passes it, so the assertions see its
        /// deduplication.
        /// </summary>
        public Task AddAsync(Deployment deployment, IReadOnlyList<Guid> computerIds, CancellationToken ct = default)
        { Added.Add((deployment, computerIds)); return Task.CompletedTask; }

        public Task<DeploymentPackage?> FindPackageAsync(Guid packageId, CancellationToken ct = default)
            => Task.FromResult(_packages.FirstOrDefault(p => p.Id == packageId));

        public Task<IReadOnlyList<string>> ListTargetStatusesForPackageAsync(Guid packageId, Guid computerId, CancellationToken ct = default)
            => Task.FromResult(Statuses);

        /// <summary>
        /// Members the tests do not reach throw, so an unexpected call fails the test instead of
        /// returning a default.
        /// </summary>
        public Task<IReadOnlyList<DeploymentSummaryDto>> ListSummariesAsync(Guid tenantId, CancellationToken ct = default) => throw new NotSupportedException();
        public Task UpdateTargetStatusAsync(Guid deploymentId, Guid computerId, string status, string? resultMessage, int? exitCode = null, CancellationToken ct = default) => throw new NotSupportedException();
        public Task UpdateTargetProgressAsync(Guid deploymentId, Guid computerId, string status, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<DeploymentJobDto>> ListQueuedJobsAsync(Guid computerId, CancellationToken ct = default) => throw new NotSupportedException();
        public Task MarkTargetRunningAsync(Guid deploymentId, Guid computerId, CancellationToken ct = default) => throw new NotSupportedException();
        public Task AddPackageAsync(DeploymentPackage package, CancellationToken ct = default) => throw new NotSupportedException();
    }

    private sealed class FakeFiles : IPackageFileStore
    {
        public string GetPath(Guid packageId, string fileName) => $"/packages/{packageId}/{fileName}";
        public Task<(long SizeBytes, string Checksum)> SaveAsync(Guid packageId, string fileName, IAsyncEnumerable<ReadOnlyMemory<byte>> content, long maxBytes, CancellationToken ct = default) => throw new NotSupportedException();
        public void Delete(Guid packageId) => throw new NotSupportedException();
    }

    private sealed class RecordingNotifier : IDeploymentNotifier
    {
        public List<(string ComputerId, DeploymentJobDto Job)> Jobs { get; } = [];
        public void Notify(string computerId, DeploymentJobDto job) => Jobs.Add((computerId, job));
        public IAsyncEnumerable<DeploymentJobDto> Subscribe(string computerId, CancellationToken ct) => throw new NotSupportedException();
    }

    /// <summary>Says the first <c>knownInTenant</c> of any id list belong to the tenant.</summary>
    private sealed class TenantComputers(int knownInTenant) : IComputerRepository
    {
        /// <summary>
        /// Capped at the list size so a short list never reports more members than it holds.
        /// </summary>
        public Task<int> CountInTenantAsync(Guid tenantId, IReadOnlyCollection<Guid> computerIds, CancellationToken ct = default)
            => Task.FromResult(Math.Min(knownInTenant, computerIds.Count));

        public Task<Computer?> FindByIdAsync(Guid id, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<bool> ExistsInTenantAsync(Guid computerId, Guid tenantId, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<Computer>> ListAsync(Guid tenantId, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<Computer>> ListOnlineAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<Guid>> ListTenantIdsAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task<(int Online, int Offline, int Total)> GetStatusCountsAsync(Guid tenantId, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<Computer>> MarkStaleOfflineAsync(DateTimeOffset cutoff, CancellationToken ct = default) => throw new NotSupportedException();
        public Task AddAsync(Computer computer, CancellationToken ct = default) => throw new NotSupportedException();
        public Task SaveChangesAsync(CancellationToken ct = default) => throw new NotSupportedException();
    }
}
