using VelriNor.Console.Services;

namespace VelriNor.Tests.ConsoleServices;

public class SettingsBackupTests
{
    /// <summary>
    /// A fixed time, so ExportedAt round-trips to an exact value.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 13, 20, 0, 0, TimeSpan.Zero);

    private static AlertRuleData Rule(string id, string metric, float threshold, string comparator = ">", bool enabled = true)
        => new(id, metric, threshold, comparator, enabled);

    [Fact]
    public void Export_then_import_restores_settings_and_policies()
    {
        // " > " comes back as ">", so the comparator is trimmed. dark: false reads back as the
        // theme "Light".
        var file = SettingsBackup.Create("1.2.3", "https://server:5295", ["pinA", "pinB"], dark: false,
            [Rule("r1", "cpu", 90, " > "), Rule("r2", "disk_free", 10.5f, "<", enabled: false)], Now);

        var json = SettingsBackup.Serialize(file);
        var read = SettingsBackup.Parse(json, out var error);

        Assert.Equal(string.Empty, error);
        Assert.NotNull(read);
        Assert.Equal(SettingsBackup.CurrentFormatVersion, read.FormatVersion);
        Assert.Equal("1.2.3", read.ConsoleVersion);
        Assert.Equal(Now, read.ExportedAt);
        Assert.Equal("https://server:5295", read.Settings.ServerAddress);
        Assert.Equal(["pinA", "pinB"], read.Settings.TrustedServerPins);
        Assert.Equal("Light", read.Settings.Theme);
        Assert.Equal(
            [("cpu", ">", 90f, true), ("disk_free", "<", 10.5f, false)],
            read.AlertPolicies.Select(p => (p.Metric, p.Comparator, p.Threshold, p.Enabled)));

        // Imported over the settings it came from, it changes nothing.
        var plan = SettingsBackup.Plan(read, "https://server:5295", ["pinB", "pinA"], dark: false,
            [Rule("r1", "cpu", 90, " > "), Rule("r2", "disk_free", 10.5f, "<", enabled: false)]);
        Assert.False(plan.HasChanges);
        Assert.Equal(2, plan.RulesUnchanged);
        Assert.Contains("Nothing to change", SettingsBackup.Describe(plan));
    }

    [Theory]
    [InlineData("")]
    [InlineData("not json")]
    [InlineData("{}")]
    [InlineData("{\"formatVersion\": 99, \"settings\": {}}")]
    public void A_file_that_is_not_an_importable_backup_is_refused_with_a_reason(string json)
    {
        Assert.Null(SettingsBackup.Parse(json, out var error));
        Assert.NotEmpty(error);
    }

    [Fact]
    public void Import_plan_adds_and_updates_but_never_removes()
    {
        // Rule ids in the file play no part in matching. Rules are paired by metric and
        // comparator, exact matches first.
        var file = SettingsBackup.Create("1", "https://new:5295", ["pinA", "pinNew"], dark: true,
        [
            Rule("x", "cpu", 80),                  // same as r1
            Rule("x", "cpu", 95),                  // another cpu > rule: moves r2's threshold
            Rule("x", "ram", 70, enabled: false),  // r3 switched off
            Rule("x", "disk_free", 5, "<"),        // new
        ], Now);

        var plan = SettingsBackup.Plan(file, "https://old:5295", ["pinA"], dark: false,
        [
            Rule("r1", "cpu", 80),
            Rule("r2", "cpu", 90),
            Rule("r3", "ram", 70),
            Rule("r4", "offline", 1),              // not in the file: stays
        ]);

        Assert.Equal("https://new:5295", plan.NewServerAddress);
        // Only pins that are not already trusted are added.
        Assert.Equal(["pinNew"], plan.PinsToAdd);
        Assert.Equal("Dark", plan.NewTheme);
        Assert.Equal(1, plan.RulesUnchanged);
        Assert.Equal(
            [("r2", 95f, true), ("r3", 70f, false)],
            plan.RulesToUpdate.Select(u => (u.RuleId, u.Policy.Threshold, u.Policy.Enabled)));
        Assert.Equal(["disk_free < 5"], plan.RulesToAdd.Select(SettingsBackup.Label));
        // Describe lists address, pins, theme, additions, updates, then the unchanged count. A
        // disabled rule is marked "(disabled)".
        Assert.Equal(
        [
            "Server address: https://new:5295",
            "Trust 1 more server certificate",
            "Theme: Dark",
            "Add policy disk_free < 5",
            "Update policy cpu > 95",
            "Update policy ram > 70 (disabled)",
            "1 policy is already in place",
        ], SettingsBackup.Describe(plan));
    }

    [Fact]
    public void A_file_without_desktop_settings_leaves_address_and_pins_alone()
    {
        // With no address or pins in the file, both stay as they are. Dark already matches dark:
        // true, so the theme does not change either.
        var file = SettingsBackup.Parse("{\"formatVersion\":1,\"settings\":{\"theme\":\"Dark\"}}", out _)!;

        var plan = SettingsBackup.Plan(file, "https://old:5295", ["pinA"], dark: true, []);

        Assert.Null(plan.NewServerAddress);
        Assert.Empty(plan.PinsToAdd);
        Assert.Null(plan.NewTheme);
        Assert.False(plan.HasChanges);
    }
}
