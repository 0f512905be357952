using MediatR;
using VelriNor.Server.Application.Auditing;
using VelriNor.Server.Application.Computers;
using VelriNor.Server.Application.Licensing;
using VelriNor.Server.Domain;
using VelriNor.Shared.Licensing;

namespace VelriNor.Tests.Application;

/// <summary>Licence evaluation, the operational gate, tamper / clock-rollback detection and the seat limit.</summary>
public class LicensingRulesTests
{
    /// <summary>
    /// A fixed instant, so day counts come out exact.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 6, 10, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Seven trial days and 25 trial seats; every day count below follows from these and the fixed
    /// Now.
    /// </summary>
    private static readonly LicensingOptions Options = new() { TrialDays = 7, TrialSeats = 25 };

    private static LicenseInputs Inputs(string scenario)
    {
        // Started two days ago with a seven-day trial, so it ends at Now plus five days and
        // DaysLeft is 5.
        var state = new LicensingState { TrialStartedAt = Now.AddDays(-2) };
        LicenseDocument Doc(string type, DateTimeOffset? expires, Guid? installation = null) => new()
        {
            FormatVersion = 1, Product = "velrinor", LicenseId = Guid.NewGuid(), Customer = "Acme", Email = "it@acme.test",
            Type = type, Tier = "professional", Seats = 10, IssuedAt = Now.AddDays(-100), ExpiresAt = expires,
            InstallationId = installation,
        };
        // Three seats are used by default, below both the licence's 10 and the trial's 25. Giving
        // a tamper reason also sets the tamper flag.
        LicenseInputs With(LicenseDocument? doc = null, int seats = 3, string? tamper = null, bool rollback = false)
            => new(state, doc, seats, tamper is not null, tamper, rollback);
        switch (scenario)
        {
            case "trial running": return With();
            case "trial ended": state.TrialStartedAt = Now.AddDays(-8); return With();
            // A trial that ends exactly at Now counts as ended, so the end instant itself is not
            // covered.
            case "trial ends exactly now": state.TrialStartedAt = Now.AddDays(-7); return With();
            case "tampered": return With(tamper: "the clock record was modified");
            case "clock rolled back": return With(rollback: true);
            // Revoking the trial's own licence id ends the trial.
            case "trial revoked": state.RevokedLicenseId = state.TrialLicenseId; return With();
            case "trial over seats": return With(seats: 26);
            case "subscription valid": return With(Doc(LicenseTypes.Subscription, Now.AddDays(200)));
            case "subscription expired": return With(Doc(LicenseTypes.Subscription, Now.AddDays(-1)));
            case "subscription over seats": return With(Doc(LicenseTypes.Subscription, Now.AddDays(200)), seats: 11);
            case "perpetual": return With(Doc(LicenseTypes.Perpetual, null));
            // Bound to another installation id, the licence still evaluates as Valid, but the gate
            // keeps the installation from operating.
            case "bound elsewhere": return With(Doc(LicenseTypes.Perpetual, null, Guid.NewGuid()));
            case "licence revoked":
                var doc = Doc(LicenseTypes.Subscription, Now.AddDays(200));
                state.RevokedLicenseId = doc.LicenseId;
                return With(doc);
            default: throw new ArgumentException(scenario);
        }
    }

    /// <summary>
    /// Expired always means not operational, while over seats stays operational. A rolled-back
    /// clock keeps its 5 days left yet is refused, whereas tampering reports 0. A perpetual licence
    /// has no day count.
    /// </summary>
    [Theory]
    [InlineData("trial running", LicenseStatusKind.ExpiringSoon, true, 5)]
    [InlineData("trial ended", LicenseStatusKind.Expired, false, 0)]
    [InlineData("trial ends exactly now", LicenseStatusKind.Expired, false, 0)]
    [InlineData("tampered", LicenseStatusKind.Expired, false, 0)]
    [InlineData("clock rolled back", LicenseStatusKind.Expired, false, 5)]
    [InlineData("trial revoked", LicenseStatusKind.Expired, false, 0)]
    [InlineData("trial over seats", LicenseStatusKind.OverSeats, true, 5)]
    [InlineData("subscription valid", LicenseStatusKind.Valid, true, 200)]
    [InlineData("subscription expired", LicenseStatusKind.Expired, false, 0)]
    [InlineData("subscription over seats", LicenseStatusKind.OverSeats, true, 200)]
    [InlineData("licence revoked", LicenseStatusKind.Expired, false, 0)]
    [InlineData("perpetual", LicenseStatusKind.Valid, true, null)]
    [InlineData("bound elsewhere", LicenseStatusKind.Valid, false, null)]
    public void Evaluation_and_operational_gate_follow_the_licence_state(string scenario, LicenseStatusKind kind, bool operational, int? daysLeft)
    {
        var inputs = Inputs(scenario);
        var status = LicenseEvaluator.Evaluate(inputs, Options, Now);

        Assert.Equal(kind, status.Kind);
        Assert.Equal(daysLeft, status.DaysLeft);
        Assert.Equal(operational, LicenseRules.IsOperational(inputs, Options, Now));
        // Only a state with no licence document and no tamper flag counts as the built-in trial.
        Assert.Equal(inputs.Document is null && !inputs.TamperDetected, status.IsBuiltInTrial);
        Assert.Equal(scenario.EndsWith("revoked"), status.Revoked);
        Assert.Equal(inputs.TamperDetected, status.TamperDetected);
        // Without a document, the trial's own licence id is reported.
        Assert.Equal(inputs.Document?.LicenseId ?? inputs.State.TrialLicenseId, status.LicenseId);
    }

    [Fact]
    public void Built_in_trial_is_the_enterprise_tier_with_the_configured_seats()
    {
        var status = LicenseEvaluator.Evaluate(Inputs("trial running"), Options, Now);

        // The built-in trial reports the enterprise tier and takes its seats from the options.
        Assert.Equal(("trial", "enterprise", 25), (status.Type, status.Tier, status.Seats));
        // Two days into a seven-day trial, expiry is Now plus five days.
        Assert.Equal(Now.AddDays(5), status.ExpiresAt);
        Assert.True(status.Has("web_portal"));
    }

    // ---- The MediatR gate ---------------------------------------------------------

    private sealed record Gated : IRequest<int>, IRequiresOperationalLicense;
    /// <summary>
    /// A request without IRequiresOperationalLicense is not checked, as the last case with an ended
    /// trial shows.
    /// </summary>
    private sealed record Ungated : IRequest<int>;

    [Theory]
    [InlineData("trial running", true, true)]
    [InlineData("trial ended", true, false)]
    [InlineData("tampered", true, false)]
    [InlineData("trial ended", false, true)]
    public async Task Pipeline_refuses_a_gated_request_unless_operational(string scenario, bool gated, bool passes)
    {
        var state = new FakeLicenseState { Inputs = Inputs(scenario) };
        var handled = false;
        // Records that the inner handler ran; a refused request must throw before it is reached.
        Task<int> Next(CancellationToken _) { handled = true; return Task.FromResult(1); }

        Task<int> Run() => gated
            ? new LicensePipelineBehavior<Gated, int>(state, Options, new FixedTime(Now)).Handle(new Gated(), Next, default)
            : new LicensePipelineBehavior<Ungated, int>(state, Options, new FixedTime(Now)).Handle(new Ungated(), Next, default);

        if (passes) Assert.Equal(1, await Run());
        else await Assert.ThrowsAsync<LicenseExpiredException>(Run);
        Assert.Equal(passes, handled);
    }

    [Fact]
    public async Task Pipeline_loads_the_licence_state_first_when_none_is_loaded_yet()
    {
        // Inputs start null, so the behaviour must refresh once before checking. The refresh loads
        // an ended trial, so the request is refused.
        var state = new FakeLicenseState { OnRefresh = s => s.Inputs = Inputs("trial ended") };

        await Assert.ThrowsAsync<LicenseExpiredException>(() =>
            new LicensePipelineBehavior<Gated, int>(state, Options, new FixedTime(Now)).Handle(new Gated(), _ => Task.FromResult(1), default));
        Assert.Equal(1, state.Refreshes);
    }

    // ---- Loading: clock high-water mark, tamper, trial start carried by the local marker ----

    [Theory]
    [InlineData(-1.0, false, false)] // mark an hour behind: no rollback, mark advances
    [InlineData(23.0, false, false)] // clock up to 24 h behind the mark is tolerated
    [InlineData(25.0, true, false)]  // more than 24 h behind: rollback
    [InlineData(5.0, false, true)]   // stored mark whose MAC does not match: tampered
    public async Task Loading_detects_clock_rollback_and_a_modified_clock_record(double markHoursAhead, bool rollback, bool tampered)
    {
        // The trial started a day ago, so only the clock record can make loading fail.
        var row = new LicensingState { TrialStartedAt = Now.AddDays(-1) };
        var mark = Now.AddHours(markHoursAhead);
        row.ClockHighWater = mark;
        // Any MAC other than the one HighWaterMac computes for this installation and mark counts
        // as a modified record.
        row.ClockHighWaterMac = tampered ? new string('0', 64) : LicenseMac.HighWaterMac(row.InstallationId, mark);
        var (manager, store, _, audit) = Manager(row);

        var inputs = await manager.LoadAsync();

        Assert.Equal(rollback, inputs.ClockRollbackDetected);
        Assert.Equal(tampered, inputs.TamperDetected);
        // The mark moves forward to Now only when it was behind and nothing was flagged. A mark
        // ahead of the clock, or a flagged one, is kept as stored.
        Assert.Equal(!rollback && !tampered && markHoursAhead < 0 ? Now : mark, store.State!.ClockHighWater);
        // A modified clock record writes a tamper audit entry.
        Assert.Equal(tampered, audit.Actions.Contains("licence.tamper_detected"));
        // Either flag stops operation; with neither, the one-day-old trial stays operational.
        Assert.Equal(rollback || tampered, !LicenseRules.IsOperational(inputs, Options, Now));
    }

    [Fact]
    public async Task Loading_reports_an_integrity_problem_as_tampering()
    {
        // The integrity problem text is passed through as the tamper reason and expires the
        // licence.
        var (manager, _, _, _) = Manager(new LicensingState { TrialStartedAt = Now }, integrityProblem: "the key pin does not match");

        var inputs = await manager.LoadAsync();

        Assert.True(inputs.TamperDetected);
        Assert.Equal("the key pin does not match", inputs.TamperReason);
        Assert.Equal(LicenseStatusKind.Expired, LicenseEvaluator.Evaluate(inputs, Options, Now).Kind);
    }

    [Fact]
    public async Task A_recreated_database_keeps_the_trial_start_of_the_local_marker()
    {
        // The trial started ten days ago, past the seven-day trial; the first load writes one
        // local marker.
        var (first, firstStore, markers, _) = Manager(new LicensingState { TrialStartedAt = Now.AddDays(-10) });
        await first.LoadAsync();
        Assert.Single(markers.Markers);

        // Same machine, empty database: the state is created again, from the marker.
        var (second, secondStore, _, _) = Manager(null, markers);
        var inputs = await second.LoadAsync();

        // The installation id and trial start come back from the marker, so recreating the
        // database does not restart the trial.
        Assert.Equal(firstStore.State!.InstallationId, secondStore.State!.InstallationId);
        Assert.Equal(Now.AddDays(-10), inputs.State.TrialStartedAt);
        Assert.Equal(LicenseStatusKind.Expired, LicenseEvaluator.Evaluate(inputs, Options, Now).Kind);
    }

    /// <summary>
    /// The vendor client is unconfigured and throws on use, so loading here must work without
    /// contacting it.
    /// </summary>
    private static (LicenseManager, FakeLicenseStore, FakeMarkers, RecordingAudit) Manager(
        LicensingState? row, FakeMarkers? markers = null, string? integrityProblem = null)
    {
        var store = new FakeLicenseStore { State = row };
        markers ??= new FakeMarkers();
        var audit = new RecordingAudit();
        var manager = new LicenseManager(store, new FakeLicenseState(), new UnconfiguredVendor(), new FakeIntegrity(integrityProblem),
            markers, new FakeFingerprint(), Options, new LicensingHostInfo("1.0.0", "test-host", Guid.NewGuid()), audit, new FixedTime(Now));
        return (manager, store, markers, audit);
    }

    // ---- Seats at enrolment ---------------------------------------------------------

    [Theory]
    [InlineData(9, false, true)]
    [InlineData(10, false, false)]
    [InlineData(0, true, false)]
    public async Task Enrolment_stops_at_the_seat_limit_and_on_expiry(int seatsUsed, bool expired, bool enrolls)
    {
        // Seats are forced to 10 whatever the trial grants, so the limit is tested at 9 and 10
        // used.
        var status = LicenseEvaluator.Evaluate(Inputs(expired ? "trial ended" : "trial running"), Options, Now) with { Seats = 10, SeatsUsed = seatsUsed };
        var state = new FakeLicenseState { Status = status };
        var computers = new CountingComputers();
        var handler = new EnrollAgentCommandHandler(computers, new AcceptingTokens(), state);

        Task<EnrollAgentResult> Enroll() => handler.Handle(new EnrollAgentCommand("pc-1", "Windows", "11", "token"), default);

        // With 9 of 10 seats used the agent enrols and with 10 of 10 it is refused. An ended trial
        // is refused even with no seats used.
        if (enrolls) Assert.False(string.IsNullOrEmpty((await Enroll()).AgentToken));
        else await Assert.ThrowsAsync<LicenseLimitException>(Enroll);
        // A refused enrolment stores no computer.
        Assert.Equal(enrolls ? 1 : 0, computers.Added);
        // The enrolment lock is released on both success and refusal.
        Assert.Equal(1, state.EnrollmentLock.CurrentCount);
    }

    // ---- Fakes of the application layer's own ports -----------------------------------------------

    internal sealed class FixedTime(DateTimeOffset now) : TimeProvider
    {
        /// <summary>
        /// Only the wall clock is fixed; everything else uses the base TimeProvider.
        /// </summary>
        public override DateTimeOffset GetUtcNow() => now;
    }

    internal sealed class RecordingAudit : IAuditLogger
    {
        public List<string> Actions { get; } = [];
        /// <summary>
        /// Entries keeps tenant, actor and target for tests that need more than the action name.
        /// </summary>
        public List<(Guid TenantId, Guid? Actor, string Action, Guid? TargetId)> Entries { get; } = [];

        public Task LogAsync(Guid tenantId, Guid? actorUserId, string action, string? targetType = null, Guid? targetId = null,
            object? metadata = null, CancellationToken ct = default)
        {
            Actions.Add(action);
            Entries.Add((tenantId, actorUserId, action, targetId));
            return Task.CompletedTask;
        }
    }

    private sealed class FakeLicenseState : ILicenseState
    {
        /// <summary>
        /// Null until something sets it, which stands for no state loaded yet.
        /// </summary>
        public LicenseInputs? Inputs { get; set; }
        public LicenseStatus? Status { get; init; }
        public Action<FakeLicenseState>? OnRefresh { get; init; }
        public int Refreshes { get; private set; }
        public SemaphoreSlim EnrollmentLock { get; } = new(1, 1);

        /// <summary>
        /// Returns Status as given; only the enrolment test sets one.
        /// </summary>
        public Task<LicenseStatus> GetAsync(CancellationToken ct = default) => Task.FromResult(Status!);

        /// <summary>
        /// Counts calls and lets a test load inputs at refresh time.
        /// </summary>
        public Task<LicenseStatus> RefreshAsync(CancellationToken ct = default)
        {
            Refreshes++;
            OnRefresh?.Invoke(this);
            return Task.FromResult(Status!);
        }

        public void Set(LicenseInputs inputs) => Inputs = inputs;
        public Task WaitUntilOperationalAsync(CancellationToken ct) => Task.CompletedTask;
    }

    private sealed class FakeLicenseStore : ILicenseStore
    {
        public LicensingState? State { get; set; }
        public Task<LicensingState?> GetStateAsync(CancellationToken ct = default) => Task.FromResult(State);
        public Task SaveStateAsync(LicensingState state, CancellationToken ct = default) { State = state; return Task.CompletedTask; }
        public Task<License?> GetCurrentAsync(CancellationToken ct = default) => Task.FromResult<License?>(null);
        public Task<IReadOnlyList<License>> ListAsync(CancellationToken ct = default) => Task.FromResult<IReadOnlyList<License>>([]);
        public Task AddCurrentAsync(License license, CancellationToken ct = default) => throw new NotSupportedException();
        /// <summary>
        /// Always two seats used.
        /// </summary>
        public Task<int> CountSeatsUsedAsync(CancellationToken ct = default) => Task.FromResult(2);
    }

    private sealed class FakeMarkers : ILicenseLocalMarkerStore
    {
        public List<LocalLicensingMarker> Markers { get; } = [];
        public IReadOnlyList<LocalLicensingMarker> ReadAll() => Markers.ToList();

        /// <summary>
        /// Keeps one marker per installation id, the newest replacing the older one.
        /// </summary>
        public void Write(LocalLicensingMarker marker)
        {
            Markers.RemoveAll(m => m.InstallationId == marker.InstallationId);
            Markers.Add(marker);
        }
    }

    private sealed class FakeIntegrity(string? problem) : ILicenseIntegrity
    {
        public IReadOnlyList<LicenseTrustedKey> TrustedKeys => [];
        /// <summary>
        /// Null means there is no integrity problem.
        /// </summary>
        public string? Problem => problem;
    }

    private sealed class FakeFingerprint : IMachineFingerprint
    {
        public string Value => "machine-1";
    }

    private sealed class UnconfiguredVendor : ILicenseVendorClient
    {
        public bool IsConfigured => false;
        public Task<VendorReply> CheckAsync(LicenseCheckRequest request, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<VendorReply> RequestTrialAsync(TrialRequest request, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<VendorReply> ActivateAsync(ActivateRequest request, CancellationToken ct = default) => throw new NotSupportedException();
    }

    private sealed class AcceptingTokens : IEnrollmentTokenValidator
    {
        /// <summary>
        /// Accepts every token.
        /// </summary>
        public Guid? Validate(string enrollmentToken) => Guid.NewGuid();
    }

    private sealed class CountingComputers : IComputerRepository
    {
        public int Added { get; private set; }
        public Task AddAsync(Computer computer, CancellationToken ct = default) { Added++; return Task.CompletedTask; }
        /// <summary>
        /// Saving succeeds, so an accepted enrolment completes.
        /// </summary>
        public Task SaveChangesAsync(CancellationToken ct = default) => Task.CompletedTask;
        public Task<Computer?> FindByIdAsync(Guid id, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<bool> ExistsInTenantAsync(Guid computerId, Guid tenantId, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<int> CountInTenantAsync(Guid tenantId, IReadOnlyCollection<Guid> computerIds, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<Computer>> ListAsync(Guid tenantId, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<Computer>> ListOnlineAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<Guid>> ListTenantIdsAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task<(int Online, int Offline, int Total)> GetStatusCountsAsync(Guid tenantId, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<Computer>> MarkStaleOfflineAsync(DateTimeOffset cutoff, CancellationToken ct = default) => throw new NotSupportedException();
    }
}
