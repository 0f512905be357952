using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelriNor.Console.Services;

/// <summary>
/// One-click console-settings export/import — the versioned settings file
/// holding the console settings and the alert policies.
/// </summary>
public sealed record SettingsBackupFile
{
    /// <summary>The media type a settings file is saved under.</summary>
    public const string JsonMimeType = "application/json";

    /// <summary>
    /// Settings-file format version — bumped only on BREAKING layout
    /// changes.
    /// </summary>
    public int FormatVersion { get; init; }

    public DateTimeOffset ExportedAt { get; init; }

    /// <summary>
    /// Exporting console's version; absent in files exported before this
    /// field existed.
    /// </summary>
    public string ConsoleVersion { get; init; }

    public BackupSettings Settings { get; init; }

    public List<BackupAlertPolicy> AlertPolicies { get; init; }
}

/// <summary>
/// The exported settings — the connection and the look; no machine
/// credentials.
/// </summary>
public sealed record BackupSettings
{
    public string ServerAddress { get; init; }
    public List<string> TrustedServerPins { get; init; }
    public string Theme { get; init; }
}

/// <summary>
/// One alert policy in the file — the same shape as the server's rules.
/// </summary>
public sealed record BackupAlertPolicy
{
    public string Metric { get; init; } = string.Empty;
    public string Comparator { get; init; } = string.Empty;
    public float Threshold { get; init; }
    public bool Enabled { get; init; } = true;
}

/// <summary>
/// One policy to UPDATE in place — the EXISTING rule's id plus the desired
/// state.
/// </summary>
public sealed record RuleUpdate(string RuleId, BackupAlertPolicy Policy);

/// <summary>
/// What an import would apply — additions and in-place updates, never
/// deletions.
/// </summary>
public sealed record SettingsImportPlan(
    string? NewServerAddress,
    IReadOnlyList<string> PinsToAdd,
    string? NewTheme,
    IReadOnlyList<BackupAlertPolicy> RulesToAdd,
    IReadOnlyList<RuleUpdate> RulesToUpdate,
    int RulesUnchanged)
{
    /// <summary>True when anything beyond policies would change.</summary>
    public bool ChangesSettings => this.NewServerAddress != null
        || this.PinsToAdd.Count > 0
        || this.NewTheme != null;

    /// <summary>True when applying would change anything.</summary>
    public bool HasChanges => this.ChangesSettings
        || this.RulesToAdd.Count > 0
        || this.RulesToUpdate.Count > 0;
}

/// <summary>
/// Writes, reads and compares settings files: an export holds the console settings and the alert
/// policies; an import is planned against what is in place before anything is applied.
/// </summary>
public static class SettingsBackup
{
    /// <summary>The format this build writes and the newest it reads.</summary>
    public const int CurrentFormatVersion = 1;

    /// <summary>The suffix both clients give their settings files.</summary>
    public const string FileSuffix = ".velrinor.json";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static SettingsBackupFile Create(
        string version, string serverAddress, IReadOnlyList<string> pins, bool dark,
        IEnumerable<AlertRuleData> rules, DateTimeOffset now)
        => new()
        {
            FormatVersion = CurrentFormatVersion,
            ExportedAt = now,
            ConsoleVersion = version,
            Settings = new BackupSettings
            {
                ServerAddress = serverAddress,
                TrustedServerPins = pins.ToList(),
                Theme = ThemeName(dark),
            },
            AlertPolicies = rules.Select(r => new BackupAlertPolicy
            {
                Metric = r.Metric,
                Comparator = r.Comparator.Trim(),
                Threshold = r.Threshold,
                Enabled = r.IsEnabled,
            }).ToList(),
        };

    public static string Serialize(SettingsBackupFile file) => JsonSerializer.Serialize(file, JsonOptions);

    /// <summary>Reads a settings file; null with <paramref name="error"/> set when it is not one this
    /// build can import.</summary>
    public static SettingsBackupFile? Parse(string json, out string error)
    {
        SettingsBackupFile? file;
        try
        {
            file = string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<SettingsBackupFile>(json, JsonOptions);
        }
        catch (JsonException ex)
        {
            error = $"The file is not a readable settings file: {ex.Message}";
            return null;
        }

        if (file is null || file.FormatVersion <= 0)
        {
            error = "The file is not a VelriNor settings file.";
            return null;
        }

        if (file.FormatVersion > CurrentFormatVersion)
        {
            error = $"The file was written by a newer version (format {file.FormatVersion}); update to import it.";
            return null;
        }

        error = string.Empty;
        return file;
    }

    /// <summary>What importing <paramref name="file"/> over the current settings and rules would change.
    /// A policy matches an existing rule of the same metric and comparator, its own threshold first;
    /// each rule is matched once. Nothing is ever removed.</summary>
    public static SettingsImportPlan Plan(
        SettingsBackupFile file, string serverAddress, IReadOnlyList<string> pins, bool dark,
        IReadOnlyList<AlertRuleData> rules)
    {
        var settings = file.Settings;

        var newAddress = string.IsNullOrWhiteSpace(settings?.ServerAddress)
                         || string.Equals(settings.ServerAddress.Trim(), serverAddress.Trim(), StringComparison.OrdinalIgnoreCase)
            ? null
            : settings.ServerAddress.Trim();

        var pinsToAdd = (settings?.TrustedServerPins ?? [])
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p.Trim())
            .Where(p => !pins.Contains(p, StringComparer.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var theme = settings?.Theme?.Trim().ToLowerInvariant() switch
        {
            "dark" => ThemeName(dark: true),
            "light" => ThemeName(dark: false),
            _ => null,
        };
        var newTheme = theme == ThemeName(dark) ? null : theme;

        var toAdd = new List<BackupAlertPolicy>();
        var toUpdate = new List<RuleUpdate>();
        var unchanged = 0;
        var claimed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var policy in file.AlertPolicies ?? [])
        {
            var sameKind = rules
                .Where(r => !claimed.Contains(r.RuleId)
                            && r.Metric == policy.Metric
                            && r.Comparator.Trim() == policy.Comparator.Trim())
                .ToList();
            var match = sameKind.FirstOrDefault(r => r.Threshold == policy.Threshold) ?? sameKind.FirstOrDefault();
            if (match is null)
            {
                toAdd.Add(policy);
                continue;
            }

            claimed.Add(match.RuleId);
            if (match.Threshold == policy.Threshold && match.IsEnabled == policy.Enabled)
                unchanged++;
            else
                toUpdate.Add(new RuleUpdate(match.RuleId, policy));
        }

        return new SettingsImportPlan(newAddress, pinsToAdd, newTheme, toAdd, toUpdate, unchanged);
    }

    /// <summary>One line per change the plan would make.</summary>
    public static IEnumerable<string> Describe(SettingsImportPlan plan)
    {
        if (plan.NewServerAddress is { } address)
            yield return $"Server address: {address}";
        if (plan.PinsToAdd.Count > 0)
            yield return $"Trust {plan.PinsToAdd.Count} more server certificate{(plan.PinsToAdd.Count == 1 ? "" : "s")}";
        if (plan.NewTheme is { } theme)
            yield return $"Theme: {theme}";
        foreach (var policy in plan.RulesToAdd)
            yield return $"Add policy {Label(policy)}{(policy.Enabled ? "" : " (disabled)")}";
        foreach (var update in plan.RulesToUpdate)
            yield return $"Update policy {Label(update.Policy)}{(update.Policy.Enabled ? "" : " (disabled)")}";
        if (plan.RulesUnchanged > 0)
            yield return $"{plan.RulesUnchanged} {(plan.RulesUnchanged == 1 ? "policy is" : "policies are")} already in place";
        if (!plan.HasChanges)
            yield return "Nothing to change";
    }

    /// <summary>A policy as one reads it: "cpu > 90".</summary>
    public static string Label(BackupAlertPolicy policy)
        => $"{policy.Metric} {policy.Comparator.Trim()} {policy.Threshold.ToString("0.##", CultureInfo.InvariantCulture)}";

    private static string ThemeName(bool dark) => dark ? "Dark" : "Light";
}
