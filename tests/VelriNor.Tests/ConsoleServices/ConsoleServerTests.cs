using Grpc.Core;
using VelriNor.Console.Services;
using VelriNor.Shared.Contracts.Grpc;
using VelriNor.Tests.Support;

namespace VelriNor.Tests.ConsoleServices;

/// <summary>The console's clients against the server's own services (<see cref="ConsoleServerHost"/>).</summary>
[Collection(ConsoleServerCollection.Name)]
public class ConsoleServerTests(ConsoleServerHost server)
{
    [Theory]
    [InlineData(true, ConsoleServerHost.Password, true)]
    [InlineData(true, "wrong-password", false)]
    [InlineData(false, ConsoleServerHost.Password, false)]  // the pin is refused and offered for trust
    public async Task Sign_in_needs_the_servers_pin_trusted_and_the_right_password(bool trustPin, string password, bool signedIn)
    {
        var console = server.Connect(trustPin);

        var outcome = await console.Auth.LoginAsync(PostgresDatabase.AdminEmail, password);

        Assert.Equal(signedIn, outcome.Success);
        Assert.Equal(signedIn, console.Session.IsAuthenticated);
        // UntrustedServerPin is set only when the pin was refused, and it carries the server's pin
        // so the console can offer it for trust.
        Assert.Equal(trustPin ? null : server.Pin, outcome.UntrustedServerPin);
        // The credentials message is only expected with a trusted pin. With an untrusted pin the
        // failure is the pin's.
        if (trustPin && !signedIn)
            Assert.Equal(AuthClient.InvalidCredentialsMessage, outcome.ErrorMessage);
    }

    [Theory]
    [InlineData(true)]   // expired here: renewed before the call goes out
    [InlineData(false)]  // refused by the server: renewed and the call replayed
    public async Task A_stale_access_token_is_renewed_and_the_call_goes_through(bool expiredLocally)
    {
        var console = await server.Connect().SignedInAsync();
        var session = console.Session;
        var refresh = session.RefreshToken!;
        // A past expiry makes the client renew before sending. A bogus token with a future expiry
        // passes locally and fails only at the server, so it exercises the renew-and-replay path.
        if (expiredLocally)
            session.SetSession(session.AccessToken!, refresh, DateTimeOffset.UtcNow.AddMinutes(-1), session.DisplayName!);
        else
            session.SetSession("not-a-token", refresh, DateTimeOffset.UtcNow.AddHours(1), session.DisplayName!);

        var summary = await new DashboardClient(console.Channel).GetSummaryAsync();

        // A refresh rotates the refresh token (the access token may repeat within the same second).
        Assert.True(summary.TotalCount >= 0);
        Assert.NotEqual(refresh, session.RefreshToken);
        Assert.NotEqual("not-a-token", session.AccessToken);
        Assert.True(session.AccessTokenExpiresAt > DateTimeOffset.UtcNow);
    }
    [Fact]
    public async Task A_call_stopped_by_its_token_ends_in_OperationCanceledException()
    {
        var console = await server.Connect().SignedInAsync();
        using var stop = new CancellationTokenSource();
        // Cancelled before the call starts. ThrowsAnyAsync also accepts subtypes such as
        // TaskCanceledException, but not an RpcException.
        stop.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new DashboardClient(console.Channel).GetSummaryAsync(stop.Token));
    }

    [Fact]
    public async Task Each_client_makes_its_calls_on_a_seeded_database()
    {
        var console = await server.Connect().SignedInAsync();
        var channel = console.Channel;
        var (id, _) = await Infrastructure.ComputerTests.AddComputerAsync(server.Database, "pc-console");
        var computerId = id.ToString();

        var computers = new ComputerDirectoryClient(channel);
        Assert.Contains(await computers.ListComputersAsync(), c => c.ComputerId == computerId && c.Hostname == "pc-console");
        Assert.Equal("pc-console", (await computers.GetComputerDetailAsync(computerId)).Summary.Hostname);

        var dashboard = new DashboardClient(channel);
        // At least one, not exactly one, since other tests may have enrolled computers too.
        Assert.True((await dashboard.GetSummaryAsync()).TotalCount >= 1);
        await dashboard.GetFleetTrendAsync();

        var alerts = new AlertClient(channel);
        await alerts.CreateAlertRuleAsync("cpu_pct", 91, ">");
        // Single with threshold 91 picks this test's rule among any others.
        var rule = Assert.Single(await alerts.ListAlertRulesAsync(), r => r.Metric == "cpu_pct" && r.Threshold == 91);
        await alerts.UpdateAlertRuleAsync(rule.RuleId, 92, isEnabled: false);
        Assert.Contains(await alerts.ListAlertRulesAsync(), r => r.RuleId == rule.RuleId && r is { Threshold: 92, IsEnabled: false });
        await alerts.ListAlertsAsync(unacknowledgedOnly: true);
        // Deleting the rule keeps the Single lookup above from meeting a leftover on the shared
        // database.
        await alerts.DeleteAlertRuleAsync(rule.RuleId);

        var chat = new ChatClient(channel);
        var sent = await chat.SendMessageAsync(computerId, "hello from the console");
        Assert.True(sent.IsOutgoing);
        Assert.Contains((await chat.GetHistoryAsync(computerId)).Messages, m => m.Id == sent.Id);
        Assert.Contains(await chat.ListConversationsAsync(), c => c.ComputerId == computerId);
        await chat.MarkReadAsync(computerId);

        var deployments = new DeploymentClient(channel);
        var deploymentId = await deployments.CreateDeploymentAsync("Console test", "powershell", "Get-Date", [computerId]);
        var deployment = Assert.Single(await deployments.ListDeploymentsAsync(), d => d.DeploymentId == deploymentId);
        // With one target, its job sits in exactly one of the four states, whichever it has
        // reached.
        Assert.Equal(1, deployment.Queued + deployment.Running + deployment.Succeeded + deployment.Failed);
        var file = Path.Combine(server.Database.DataDirectory, "setup.msi");
        // The data directory may not exist yet. 300 * 1024 = 307200 zero bytes, which must come
        // back as SizeBytes.
        Directory.CreateDirectory(server.Database.DataDirectory);
        await File.WriteAllBytesAsync(file, new byte[300 * 1024]);
        var progress = new List<double>();
        var package = await deployments.UploadPackageAsync(file, new Progress<double>(progress.Add));
        Assert.Equal(("setup.msi", 300 * 1024L), (package.FileName, package.SizeBytes));

        var users = new UserClient(channel, console.Session);
        Assert.Equal(PostgresDatabase.AdminEmail, (await users.GetCurrentUserAsync()).Email);
        var admin = new UserAdminClient(channel);
        var roles = await admin.ListRolesAsync();
        Assert.NotEmpty(await admin.ListPermissionCatalogAsync());
        // roles[0] relies on at least one role existing. The returned string must be non-empty.
        var temporary = await admin.CreateUserAsync("operator@console.test", "Operator", null, roles[0].RoleId);
        Assert.False(string.IsNullOrEmpty(temporary));
        Assert.Contains(await admin.ListUsersAsync(), u => u.Email == "operator@console.test");

        var license = new LicenseClient(channel);
        Assert.NotNull((await license.GetStatusAsync()).Status);
        await license.GetHistoryAsync();

        Assert.NotNull(await new ServerSettingsClient(channel).GetAsync());

        var commands = new AgentCommandClient(channel);
        var commandIds = await commands.SendAsync([computerId], new AgentCommand { ShowMessage = new CmdShowMessage { Text = "hi" } });
        // One target computer yields exactly one result, for that computer.
        Assert.Equal(computerId, Assert.Single(await commands.GetResultsAsync(commandIds)).ComputerId);

        var sessions = new RemoteSessionClient(channel, console.Session);
        Assert.NotEmpty(await sessions.RequestSessionAsync(computerId));
        Assert.NotEmpty(await new TerminalClient(channel, sessions).RequestSessionAsync(computerId));
    }
}
