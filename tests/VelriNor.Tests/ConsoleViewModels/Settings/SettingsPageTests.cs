using VelriNor.Console.Services;
using VelriNor.Console.ViewModels.Pages;
using VelriNor.Tests.ConsoleServices;
using VelriNor.Tests.Support;

namespace VelriNor.Tests.ConsoleViewModels.Settings;

/// <summary>The Settings and Support pages against the console test host, behind the licence gate.</summary>
[Collection(ConsoleServerCollection.Name)]
public class SettingsPageTests(ConsoleServerHost server)
{
    /// <summary>
    /// Keeps the settings object in memory. Save does nothing, so assertions read the same instance
    /// the page changed in place.
    /// </summary>
    internal sealed class MemoryStore(ConsoleSettings settings) : IConsoleSettingsStore
    {
        public ConsoleSettings Settings { get; } = settings;
        public ConsoleSettings Load() => Settings;
        public void Save(ConsoleSettings value) { }
    }

    /// <summary>
    /// Builds the Settings page with its Server tab on the same operator's channel.
    /// </summary>
    private static SettingsViewModel Page(ConsoleServerHost.Operator op, MemoryStore store) =>
        new(store, op.Session, new UserClient(op.Channel, op.Session), new AlertClient(op.Channel),
            new ServerSettingsViewModel(new ServerSettingsClient(op.Channel)));

    [Fact]
    public async Task Settings_show_the_account_and_keep_theme_pins_and_server_address()
    {
        var op = await server.Connect().SignedInAsync();
        // There are two pins so that forgetting the first leaves exactly one.
        var store = new MemoryStore(new ConsoleSettings { ServerAddress = server.Address, TrustedServerPins = ["pin-a", "pin-b"] });
        var page = Page(op, store);

        await page.OnNavigatedToAsync(null);
        Assert.Equal((PostgresDatabase.AdminEmail, server.Address, true), (page.Email, page.ConnectedServerUrl, page.IsDarkTheme));
        Assert.True(page.Server.IsAdmin);

        page.UseLightThemeCommand.Execute(null);
        page.TrustedPins[0].ForgetCommand.Execute(null);
        Assert.Equal("Light", store.Settings.Theme);
        Assert.Equal(["pin-b"], store.Settings.TrustedServerPins);
        Assert.False(page.IsDarkTheme);

        // An address without a scheme is not taken, and the session stays signed in.
        page.ServerUrl = "server without a scheme";
        page.SaveServerUrlCommand.Execute(null);
        Assert.True(op.Session.IsAuthenticated);
        // A valid new address is saved and ends the current session.
        page.ServerUrl = "https://other.test:5295";
        page.SaveServerUrlCommand.Execute(null);
        Assert.Equal("https://other.test:5295", store.Settings.ServerAddress);
        Assert.False(op.Session.IsAuthenticated);
    }

    [Fact]
    public async Task Password_change_checks_the_confirmation_and_the_servers_rules()
    {
        var admin = await server.Connect().SignedInAsync();
        var roles = await new UserAdminClient(admin.Channel).ListRolesAsync();
        await new UserAdminClient(admin.Channel).CreateUserAsync("settings@console.test", "Sam Settings", "First-Passw0rd", roles[0].RoleId);
        var op = server.Connect();
        Assert.True((await op.Auth.LoginAsync("settings@console.test", "First-Passw0rd")).Success);
        var page = Page(op, new MemoryStore(new ConsoleSettings()));

        (page.CurrentPassword, page.NewPassword, page.ConfirmPassword) = ("First-Passw0rd", "Second-Passw0rd", "Other-Passw0rd");
        await page.ChangePasswordCommand.ExecuteAsync(null);
        Assert.Contains("match", page.PasswordError);
        (page.NewPassword, page.ConfirmPassword) = ("short", "short");
        await page.ChangePasswordCommand.ExecuteAsync(null);
        Assert.Contains("at least 10", page.PasswordError);
        (page.NewPassword, page.ConfirmPassword) = ("Second-Passw0rd", "Second-Passw0rd");
        await page.ChangePasswordCommand.ExecuteAsync(null);

        Assert.Null(page.PasswordError);
        Assert.NotNull(page.PasswordSuccess);
        // A new sign-in with the new password proves the change reached the server.
        Assert.True((await server.Connect().Auth.LoginAsync("settings@console.test", "Second-Passw0rd")).Success);
    }

    [Fact]
    public async Task Import_plans_what_the_file_changes_and_applies_policies_then_settings()
    {
        var op = await server.Connect().SignedInAsync();
        var alerts = new AlertClient(op.Channel);
        // This rule exists before the export, so the file carries it enabled at 7.5.
        await alerts.CreateAlertRuleAsync("disk_free_pct", 7.5f, "<=");
        var rule = Assert.Single(await alerts.ListAlertRulesAsync(), r => r is { Metric: "disk_free_pct", Threshold: 7.5f });
        var exporter = Page(op, new MemoryStore(new ConsoleSettings { ServerAddress = "https://a.test:5295", TrustedServerPins = ["pin-a"], Theme = "Light" }));
        var file = SettingsBackup.Parse((await exporter.BuildExportJsonAsync())!, out _)!;
        // Appends a disabled policy the server doesn't have, so the import must add one policy and
        // update another.
        var json = SettingsBackup.Serialize(file with
        {
            AlertPolicies = [.. file.AlertPolicies, new BackupAlertPolicy { Metric = "agent_offline", Comparator = ">=", Threshold = 42, Enabled = false }],
        });
        // Disabling the rule after the export makes the file's enabled copy differ, which produces
        // the "Update" line.
        await alerts.UpdateAlertRuleAsync(rule.RuleId, 7.5f, isEnabled: false);

        var importer = await server.Connect().SignedInAsync();
        var store = new MemoryStore(new ConsoleSettings { ServerAddress = server.Address });
        var page = Page(importer, store);
        // "{}" is valid JSON but not a settings file.
        await page.PreviewImportAsync("{}");
        Assert.Equal("The file is not a VelriNor settings file.", page.BackupError);
        await page.PreviewImportAsync(json);
        Assert.True(page.HasImportPreview);
        // Lines about items already present are filtered out. The rest must appear in exactly this
        // order.
        Assert.Equal(["Server address: https://a.test:5295", "Trust 1 more server certificate", "Theme: Light",
            "Add policy agent_offline >= 42 (disabled)", "Update policy disk_free_pct <= 7.5"], page.ImportPreviewLines.Where(l => !l.Contains("already")));

        await page.ApplyImportCommand.ExecuteAsync(null);
        // Two policies: one added and one updated.
        Assert.Equal("Imported 2 policies and the console settings.", page.BackupStatus);
        Assert.Equal(("https://a.test:5295", "Light"), (store.Settings.ServerAddress, store.Settings.Theme));
        // The importing store had no pins, so the file's single pin is the one now trusted.
        Assert.Equal(["pin-a"], store.Settings.TrustedServerPins);
        // Importing a different server address signs the importer out.
        Assert.False(importer.Session.IsAuthenticated);
        var rules = await alerts.ListAlertRulesAsync();
        Assert.Contains(rules, r => r.RuleId == rule.RuleId && r.IsEnabled);
        var added = Assert.Single(rules, r => r is { Metric: "agent_offline", Threshold: 42f });
        Assert.False(added.IsEnabled);
        // The server is shared across the collection, so the rules are removed for later tests.
        await alerts.DeleteAlertRuleAsync(rule.RuleId);
        await alerts.DeleteAlertRuleAsync(added.RuleId);
    }

    [Fact]
    public async Task Support_builds_the_diagnostics_from_the_licence_and_the_account()
    {
        var op = await server.Connect().SignedInAsync();
        // The monitor is disposed when the test ends.
        using var license = new LicenseStatusMonitor(new LicenseClient(op.Channel));
        var page = new SupportViewModel(license, new UserClient(op.Channel, op.Session));

        await page.OnNavigatedToAsync(null);

        Assert.NotNull(license.Current);
        Assert.Equal(SupportInfo.SupportEmail(license.Current), page.SupportEmail);
        Assert.Contains("Signed in as: " + PostgresDatabase.AdminEmail, page.Diagnostics);
        Assert.Contains("License status: ", page.Diagnostics);
    }
}
