namespace VelriNor.Console.Services;

/// <summary>
/// One-click console-settings export/import — the versioned settings file
/// holding the console settings and the alert policies.
/// </summary>
public sealed record SettingsBackupFile
{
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
