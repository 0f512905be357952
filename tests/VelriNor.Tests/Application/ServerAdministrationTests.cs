using VelriNor.Server.Application.ServerSettings;
using VelriNor.Server.Domain;
using static VelriNor.Tests.Application.LicensingRulesTests;

namespace VelriNor.Tests.Application;

/// <summary><see cref="ServerAdministrationService"/>: confirmations, where each setting is written, re-pinning and restart.</summary>
public class ServerAdministrationTests
{
    /// <summary>
    /// A fixed clock lets the rotation timestamp be compared exactly.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 6, 10, 12, 0, 0, TimeSpan.Zero);
    private static readonly CertificateDetails Active = new("CN=active", "pin-active", "AA", Now.AddYears(1), "self-signed");
    private static readonly AdminActor Actor = new(Guid.NewGuid(), Guid.NewGuid());
    /// <summary>
    /// The running server uses the certificate with pin "pin-active", so that pin stays first among
    /// the agent pins while another certificate is staged.
    /// </summary>
    private static readonly ServerRuntimeInfo Runtime = new([5295], 5295, 5295, 8, Active, false, "Production", Actor.TenantId);

    private readonly FakeSettings _settings = new();
    private readonly FakeConfig _config = new();
    private readonly FakeSetupBuilder _setup = new();
    private readonly FakeHost _host = new();
    private readonly RecordingAudit _audit = new();
    private readonly ServerAdministrationService _service;

    public ServerAdministrationTests()
    {
        _config.Values[ServerConfigKeys.EnrollmentToken] = "old-enrollment-token-1234";
        _config.Values[ServerConfigKeys.AgentHost] = "server.acme.test";
        _service = new ServerAdministrationService(_settings, _config, new FakeCertificates(), _setup, _host, new FakeDatabase(),
            Runtime, _audit, new FixedTime(Now));
    }

    [Fact]
    public async Task Rotating_the_enrollment_token_needs_confirmation_then_rebuilds_the_setup_with_the_new_token()
    {
        // Without confirmation nothing is written: the old token stays and no audit entry appears.
        await Assert.ThrowsAsync<ConfirmationRequiredException>(() => _service.RotateEnrollmentTokenAsync(false, Actor));
        Assert.Equal("old-enrollment-token-1234", _config.Values[ServerConfigKeys.EnrollmentToken]);
        Assert.Empty(_audit.Actions);

        var outcome = await _service.RotateEnrollmentTokenAsync(true, Actor);

        var token = (string)_config.Values[ServerConfigKeys.EnrollmentToken]!;
        Assert.True(outcome.Success);
        Assert.NotEqual("old-enrollment-token-1234", token);
        // The new token is generated, so only its length and that it differs are checked.
        Assert.True(token.Length >= 16);
        Assert.Equal(Now, _settings.Row.EnrollmentTokenRotatedAt);
        // Exactly one setup build, carrying the agent address, the active pin and the new token.
        Assert.Equal(("https://server.acme.test:5295", "pin-active", token), Assert.Single(_setup.Builds));
        // The masked form is eight bullets plus the last four characters, e.g. a token ending
        // "wxyz" shows as "••••••••wxyz".
        Assert.Equal("••••••••" + token[^4..], (await _service.GetAsync()).EnrollmentTokenMasked);
        Assert.Equal(new[] { "server.enrollment_token_rotate" }, _audit.Actions);
    }

    [Fact]
    public async Task An_imported_certificate_is_staged_for_the_next_start_and_its_pin_published_to_agents_meanwhile()
    {
        // A refused import records no pending pin.
        await Assert.ThrowsAsync<ConfirmationRequiredException>(() => _service.ImportCertificateAsync([1], "pw", false, Actor));
        Assert.Null(_settings.Row.PendingCertificatePin);

        var outcome = await _service.ImportCertificateAsync([1], "pw", true, Actor);

        Assert.True(outcome.RestartRequired);
        Assert.Equal("/tls/imported.pfx", _config.Values[ServerConfigKeys.CertificatePath]);
        // The password key is present but null, so any earlier password is overwritten rather than
        // kept.
        Assert.True(_config.Values.ContainsKey(ServerConfigKeys.CertificatePassword));
        Assert.Null(_config.Values[ServerConfigKeys.CertificatePassword]);
        // Until the restart agents get both pins, the running certificate's first and then the
        // staged one.
        Assert.Equal(new[] { "pin-active", "pin-new" }, ServerAdministrationService.AgentPins(Runtime, _settings.Row));
        // One setup rebuild, so the downloadable setup already carries both pins.
        Assert.Equal("pin-active,pin-new", Assert.Single(_setup.Builds).Pins);
        var snapshot = await _service.GetAsync();
        Assert.Equal("pin-new", snapshot.PendingCertificate!.Pin);
        Assert.True(snapshot.Environment.RestartRequired);
    }

    /// <summary>
    /// Ports 0 and 70000 lie outside 1–65535, " " is a blank agent host, and 7000 is reported as
    /// taken.
    /// </summary>
    [Theory]
    [InlineData(0, "host")]
    [InlineData(70000, "host")]
    [InlineData(6000, " ")]
    [InlineData(7000, "host")] // in use by another process
    public async Task Invalid_network_settings_are_refused_before_anything_is_saved(int port, string agentHost)
    {
        // Only the last case uses port 7000.
        _host.PortsInUse.Add(7000);

        await Assert.ThrowsAsync<ServerSettingsValidationException>(() => _service.UpdateAsync(
            new ServerSettingsUpdate(Network: new NetworkSettingsDto(port, port, agentHost), OrganizationName: "Acme"), Actor));

        // Validation comes before any write, so the organization name in the same update is not
        // stored either.
        Assert.Equal(string.Empty, _settings.Row.OrganizationName);
        Assert.False(_config.Values.ContainsKey(ServerConfigKeys.ServerPort));
    }

    [Fact]
    public async Task A_port_change_updates_the_firewall_and_setup_and_restarts_only_when_asked()
    {
        var outcome = await _service.UpdateAsync(new ServerSettingsUpdate(
            Network: new NetworkSettingsDto(6000, 6001, "server.acme.test"),
            BackupSchedule: new BackupScheduleDto(true, "02:30", 5),
            RestartNow: true), Actor);

        Assert.Equal((6000, 6001), (_config.Values[ServerConfigKeys.ServerPort], _config.Values[ServerConfigKeys.WebPort]));
        // "02:30" is stored as minutes after midnight: 2 × 60 + 30 = 150, and it is read back as
        // "02:30".
        Assert.Equal((true, 150, 5), (_settings.Row.BackupScheduleEnabled, _settings.Row.BackupTimeMinutes, _settings.Row.BackupKeepCount));
        Assert.Equal((6000, 6001), _host.Firewall);
        Assert.Equal("https://server.acme.test:6000", Assert.Single(_setup.Builds).Address);
        Assert.True(outcome.RestartRequired && outcome.RestartScheduled);
        Assert.Equal("02:30", (await _service.GetAsync()).BackupSchedule.DailyTime);

        // This update sends no RestartNow: the restart count stays at 1 from the first update,
        // though a restart is still reported as required.
        var unchanged = await _service.UpdateAsync(new ServerSettingsUpdate(OrganizationName: " Acme "), Actor);
        Assert.Equal("Acme", _settings.Row.OrganizationName);
        Assert.Equal(1, _host.Restarts);
        Assert.True(unchanged.RestartRequired);
    }

    // ---- Fakes of the application layer's own ports -----------------------------------------------

    private sealed class FakeSettings : IServerSettingsStore
    {
        public ServerSetting Row { get; } = new();
        /// <summary>
        /// Reads return a copy, so only UpdateAsync changes the row the tests inspect.
        /// </summary>
        public Task<ServerSetting> GetAsync(CancellationToken ct = default) => Task.FromResult(Row.Copy());
        public Task<ServerSetting> UpdateAsync(Action<ServerSetting> change, CancellationToken ct = default) { change(Row); return Task.FromResult(Row.Copy()); }
    }

    private sealed class FakeConfig : IServerConfigFile
    {
        /// <summary>
        /// Values keep their written types: ints for ports and null for a cleared password.
        /// </summary>
        public Dictionary<string, object?> Values { get; } = [];
        public string FilePath => "/etc/velrinor/appsettings.json";
        public bool IsLoadedByRunningServer => true;
        public string? Get(string key) => Values.TryGetValue(key, out var v) ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : null;
        public void Update(IReadOnlyDictionary<string, object?> values) { foreach (var (k, v) in values) Values[k] = v; }
    }

    private sealed class FakeCertificates : IServerCertificateStore
    {
        private static readonly CertificateDetails New = new("CN=new", "pin-new", "BB", Now.AddYears(2), "imported");
        public (CertificateDetails Details, string StagedPath) Stage(byte[] pfx, string? password, DateTimeOffset now) => (New, "/tls/imported.pfx");
        /// <summary>
        /// Only the staged path describes the new certificate, so the pending certificate in a
        /// snapshot follows the config file.
        /// </summary>
        public CertificateDetails? DescribeStaged(string? configuredPath) => configuredPath == "/tls/imported.pfx" ? New : null;
    }

    private sealed class FakeSetupBuilder : IAgentSetupBuilder
    {
        public List<(string Address, string Pins, string Token)> Builds { get; } = [];
        public bool IsAvailable => true;
        public DateTimeOffset? LastBuiltAt => null;

        public Task<OperationStep> BuildAsync(string serverAddress, IReadOnlyList<string> pins, string enrollmentToken, CancellationToken ct = default)
        {
            // Pins are joined with commas for comparison; ServerCertificatePinTests checks that a
            // pin never contains a comma.
            Builds.Add((serverAddress, string.Join(',', pins), enrollmentToken));
            return Task.FromResult(OperationStep.Ok("Agent setup", "built"));
        }
    }

    private sealed class FakeHost : IServerHost
    {
        public HashSet<int> PortsInUse { get; } = [];
        public (int, int)? Firewall { get; private set; }
        public int Restarts { get; private set; }
        public bool CanRestart => true;
        public bool IsPortInUse(int port) => PortsInUse.Contains(port);
        public OperationStep ScheduleRestart() { Restarts++; return OperationStep.Ok("Restart", "scheduled"); }
        public OperationStep UpdateFirewall(int serverPort, int webPort) { Firewall = (serverPort, webPort); return OperationStep.Ok("Firewall", "updated"); }
    }

    private sealed class FakeDatabase : IDatabaseMaintenance
    {
        public string BackupsDirectory => "/backups";
        public string? BackupToolsPath => null;
        public string? RestoreStatus => null;
        public Task<DatabaseDetails> GetDetailsAsync(CancellationToken ct = default) => Task.FromResult(new DatabaseDetails(1, "localhost", "17"));
        /// <summary>
        /// Throwing members mark operations these tests must never reach.
        /// </summary>
        public Task<BackupResult> BackupAsync(string reason, CancellationToken ct = default) => throw new NotSupportedException();
        public IReadOnlyList<BackupFileInfo> ListBackups() => [];
        public int Prune(int keep) => throw new NotSupportedException();
        public OperationStep PrepareRestore(string fileName) => throw new NotSupportedException();
    }
}
