using System.Globalization;

namespace VelriNor.Console.ViewModels.Pages;

/// <summary>One metric an alert rule can watch: the server's code and its plain name.</summary>
public sealed record PolicyMetric(string Code, string Name);

/// <summary>One comparison an alert rule can make: the server's symbol and how it reads.</summary>
public sealed record PolicyComparator(string Symbol, string Word);

/// <summary>A rule as a sentence, split so the subject and the condition can be emphasised.</summary>
public sealed record PolicySentence(string Lead, string Subject, string Link, string Condition);

/// <summary>
/// Plain-language text for alert rules, shared by the console and the web portal. Metric codes
/// are the server's: <c>cpu_pct</c>, <c>ram_pct</c>, <c>disk_free_pct</c> and the boolean
/// <c>agent_offline</c>, which is saved as <c>== 0</c> and has no threshold.
/// </summary>
public static class PolicyText
{
    public const string Offline = "agent_offline";

    public static IReadOnlyList<PolicyMetric> Metrics { get; } =
    [
        new("cpu_pct", "CPU usage"),
        new("ram_pct", "Memory usage"),
        new("disk_free_pct", "Free disk space"),
        new(Offline, "Computer offline"),
    ];

    /// <summary>The comparisons a threshold rule offers; the first is the default.</summary>
    public static IReadOnlyList<PolicyComparator> Comparators { get; } =
    [
        new(">", "above"),
        new(">=", "at or above"),
        new("<", "below"),
        new("<=", "at or below"),
    ];

    /// <summary>Whether the metric is a state (no threshold) rather than a percentage.</summary>
    public static bool IsBoolean(string metric) => metric == Offline;

    /// <summary>"critical" for a computer that stopped reporting, "warning" for a threshold.</summary>
    public static string Severity(string metric) => IsBoolean(metric) ? "critical" : "warning";

    /// <summary>A short line for a rule, e.g. "CPU usage above 90%" or "Computer offline".</summary>
    public static string Summary(string metric, string comparator, float threshold) =>
        IsBoolean(metric)
            ? Name(metric)
            : $"{Name(metric)} {Condition(comparator, threshold)}";

    /// <summary>The rule as a sentence, e.g. "Alert when CPU usage is above 90%".</summary>
    public static PolicySentence Sentence(string metric, string comparator, float threshold) =>
        IsBoolean(metric)
            ? new("Alert when ", "a computer", " goes ", "offline")
            : new("Alert when ", Name(metric), " is ", Condition(comparator, threshold));

    private static string Name(string metric) =>
        Metrics.FirstOrDefault(m => m.Code == metric)?.Name ?? metric;

    private static string Condition(string comparator, float threshold)
    {
        var symbol = comparator.Trim();
        var word = Comparators.FirstOrDefault(c => c.Symbol == symbol)?.Word
                   ?? (symbol is "==" or "=" ? "exactly" : symbol);
        return $"{word} {threshold.ToString("0.#", CultureInfo.InvariantCulture)}%";
    }
}
