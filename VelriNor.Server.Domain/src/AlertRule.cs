namespace VelriNor.Server.Domain;

public class AlertRule
{
    public Guid Id { get; private set; } = Guid.NewGuid();
    public required Guid TenantId { get; set; }

    /// <summary>Metric key. One of AlertMetrics.All — "cpu_pct", "ram_pct",
    /// "disk_free_pct", "agent_offline".</summary>
    public required string Metric { get; set; }
    /// <summary>Comparison operator, one of AlertMetrics.Comparators.</summary>
    public string Comparator { get; set; } = ">";
    /// <summary>Numeric threshold the metric is compared against.</summary>
    public float Threshold { get; set; }
    /// <summary>Notification channel; defaults to "console".</summary>
    public string NotifyChannel { get; set; } = "console";
    public bool IsEnabled { get; set; } = true;
}

/// <summary>
/// String constants for rule fields; compare against these instead of retyping the literals.
/// </summary>
public static class AlertMetrics
{
    public const string CpuPct = "cpu_pct";
    public const string RamPct = "ram_pct";
    public const string DiskFreePct = "disk_free_pct";
    public const string AgentOffline = "agent_offline";

    public static readonly IReadOnlyList<string> All = new[] { CpuPct, RamPct, DiskFreePct, AgentOffline };
    /// <summary>
    /// Both "==" and "=" are listed, so anything validating against this list accepts either
    /// spelling.
    /// </summary>
    public static readonly IReadOnlyList<string> Comparators = new[] { ">", ">=", "<", "<=", "==", "=" };
}
