using Grpc.Core;
using NSubstitute;
using VelriNor.Console.Services;
using VelriNor.Console.ViewModels.Pages;
using VelriNor.Server.Grpc;
using VelriNor.Shared.Contracts.Grpc;
using VelriNor.Tests.ConsoleServices;

namespace VelriNor.Tests.ConsoleViewModels.Settings;

/// <summary>The Settings page's Server tab against the console test host, behind the licence gate.</summary>
[Collection(ConsoleServerCollection.Name)]
public class ServerSettingsPageTests(ConsoleServerHost server)
{
    /// <summary>
    /// Loads the Server tab as the seeded admin. Every test here starts from an admin view, so a
    /// permission failure shows up here and not as a later wrong value.
    /// </summary>
    private async Task<ServerSettingsViewModel> LoadedAsync()
    {
        var op = await server.Connect().SignedInAsync();
        var page = new ServerSettingsViewModel(new ServerSettingsClient(op.Channel));
        await page.LoadAsync();
        Assert.True(page.IsAdmin);
        return page;
    }

    [Fact]
    public async Task Settings_are_shown_and_saved()
    {
        var page = await LoadedAsync();
        // The test host reports 5295 for both the server port and the web port.
        Assert.Equal((5295, 5295), (page.ServerPort, page.WebPort));
        Assert.Contains(page.Details, d => d.Name == "Settings file");

        (page.OrganizationName, page.ChatHistoryDays, page.BackupDailyTime) = ("Console Tests Ltd", 45, "03:30");
        await page.SaveCommand.ExecuteAsync(null);
        Assert.Equal((false, "Settings saved."), (page.ResultIsError, page.ResultMessage));
        // The network save runs after the general save and must not report an error either.
        await page.SaveNetworkAndRestartAsync();
        Assert.False(page.ResultIsError, page.ResultMessage);

        // A fresh page reads back from the server, which proves the values were stored and not
        // only kept in the first view model.
        var again = await LoadedAsync();
        Assert.Equal(("Console Tests Ltd", 45, "03:30"), (again.OrganizationName, again.ChatHistoryDays, again.BackupDailyTime));
    }

    [Fact]
    public async Task A_bad_port_is_refused_and_nothing_is_saved()
    {
        var page = await LoadedAsync();
        // 70000 is above 65535, the top of the range quoted in the refusal.
        page.ServerPort = 70000;

        await page.SaveNetworkAndRestartAsync();

        Assert.True(page.ResultIsError);
        Assert.Equal("Port 70000 is not a valid port (1-65535).", page.ResultMessage);
        // Reloading shows that the refused save left the stored port at 5295.
        Assert.Equal(5295, (await LoadedAsync()).ServerPort);
    }

    [Fact]
    public async Task A_backup_is_taken_listed_and_queued_for_restore()
    {
        var page = await LoadedAsync();

        await page.BackupNowCommand.ExecuteAsync(null);
        Assert.False(page.ResultIsError, page.ResultMessage);
        // The test relies on the backup it just took being listed first.
        var backup = page.Backups[0];
        await page.RestoreAsync(backup);

        Assert.False(page.ResultIsError, page.ResultMessage);
        Assert.Contains("is restored when the server starts next", page.ResultMessage);
    }

    [Fact]
    public async Task Token_rotation_setup_rebuild_restart_and_certificate_import_report_their_outcome()
    {
        var page = await LoadedAsync();
        var token = page.Details.Single(d => d.Name == "Enrollment token").Value;

        await page.RotateEnrollmentTokenAsync();
        Assert.Equal((false, "The enrollment token was rotated."), (page.ResultIsError, page.ResultMessage));
        Assert.NotEqual(token, page.Details.Single(d => d.Name == "Enrollment token").Value);

        // No agent kit and no service host here: the server says so rather than failing.
        await page.RegenerateAgentSetupCommand.ExecuteAsync(null);
        Assert.True(page.ResultIsError);
        Assert.Contains("agent kit", page.ResultMessage);
        await page.RestartAsync();
        Assert.Equal((true, "This server can't restart itself; restart it by hand."), (page.ResultIsError, page.ResultMessage));

        // Three bytes can't be a PFX, so the import fails with the combined
        // wrong-password-or-wrong-file message.
        await page.ImportCertificateAsync([1, 2, 3], "secret");
        Assert.Equal((true, "Wrong password, or not a PFX (.pfx/.p12) file."), (page.ResultIsError, page.ResultMessage));
    }

    [Fact]
    public async Task An_operator_without_server_management_gets_no_server_tab_and_a_licence_refusal_shows_on_it()
    {
        var admin = new UserAdminClient((await server.Connect().SignedInAsync()).Channel);
        var role = await admin.CreateRoleAsync("Chat only", "", ["computers.remote_control"]);
        await admin.CreateUserAsync("chat-only@console.test", "Chat Only", "Chat-Only-Passw0rd", role);
        var op = server.Connect();
        Assert.True((await op.Auth.LoginAsync("chat-only@console.test", "Chat-Only-Passw0rd")).Success);
        var page = new ServerSettingsViewModel(new ServerSettingsClient(op.Channel));

        await page.LoadAsync();

        // A role holding only remote control isn't an admin. The tab is hidden quietly, with no
        // result message.
        Assert.False(page.IsAdmin);
        Assert.Null(page.ResultMessage);

        // Refused by the licence gate instead: the tab shows why.
        var gated = Substitute.For<IServerSettingsClient>();
        // The substitute fails every load with the licence interceptor's FailedPrecondition and
        // its expired message.
        gated.GetAsync(default).ReturnsForAnyArgs(Task.FromException<ServerSettingsInfo>(
            new RpcException(new Status(StatusCode.FailedPrecondition, LicenseEnforcementInterceptor.ExpiredMessage))));
        page = new ServerSettingsViewModel(gated);

        await page.LoadAsync();

        // On a licence refusal IsAdmin stays true, so the tab is still shown and carries the
        // reason.
        Assert.True(page.IsAdmin);
        Assert.Equal((true, LicenseEnforcementInterceptor.ExpiredMessage), (page.ResultIsError, page.ResultMessage));
    }
}
