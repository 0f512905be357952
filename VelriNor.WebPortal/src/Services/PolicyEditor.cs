using VelriNor.Console.ViewModels.Pages;

namespace VelriNor.WebPortal.Services;

/// <summary>A condition read straight from the server's notification rule expression.</summary>
public sealed record PolicyCondition(string Metric, string Comparator, float Threshold);

/// <summary>One common monitoring policy the operator can start from.</summary>
public sealed record PolicyTemplate(string Name, string Hint, PolicyCondition Condition);

/// <summary>
///   The policy being drawn up — created fresh or loaded from an existing rule so it can be
///   edited. Owns the choices, the validation message the page shows, and decoding an existing
///   rule back into those choices.
/// </summary>
/// <remarks>
///   A boolean metric (an offline agent) has no threshold, so its rule is always saved as
///   "== 0".
/// </remarks>
public sealed class PolicyEditor
{
    /// <summary>
    /// Templates[0] is where a new policy starts, so its position matters. The offline template
    /// uses "== 0" so it equals what ToCondition builds for a boolean metric.
    /// </summary>
    public static IReadOnlyList<PolicyTemplate> Templates { get; } =
    [
        new("High CPU", "CPU usage above 90%", new("cpu_pct", ">", 90)),
        new("High memory", "Memory usage above 85%", new("ram_pct", ">", 85)),
        new("Low disk space", "Any disk below 10% free", new("disk_free_pct", "<", 10)),
        new("Computer offline", "The agent stops reporting", new("agent_offline", "==", 0)),
    ];

    /// <param name="ruleId">The rule being edited, or <c>null</c> for a new policy.</param>
    /// <param name="existing">The rule's current condition; a new policy starts from <see cref="Templates"/>.</param>
    public PolicyEditor(string? ruleId = null, PolicyCondition? existing = null)
    {
        RuleId = ruleId;
        var start = existing ?? Templates[0].Condition;
        // A metric code that PolicyText doesn't know is blanked, so ValidationMessage reports
        // "Choose what to watch." and the policy can't save.
        Metric = PolicyText.Metrics.Any(m => m.Code == start.Metric) ? start.Metric : string.Empty;
        // The comparator is matched after trimming. An unknown one is blanked for threshold
        // metrics, while a boolean metric gets the first known comparator.
        Comparator = PolicyText.Comparators.Any(c => c.Symbol == start.Comparator.Trim())
            ? start.Comparator.Trim()
            : PolicyText.IsBoolean(start.Metric) ? PolicyText.Comparators[0].Symbol : string.Empty;
        // A boolean rule's stored 0 means nothing, so 90 is prefilled in case the operator
        // switches to a threshold metric.
        Threshold = PolicyText.IsBoolean(start.Metric) ? 90 : (decimal)start.Threshold;
    }

    /// <summary>Set when editing an existing rule — <see cref="IsEdit"/> is derived from it.</summary>
    public string? RuleId { get; }

    public bool IsEdit => RuleId is not null;

    public string Title => IsEdit ? "Edit policy" : "New policy";

    public string SaveLabel => IsEdit ? "Save changes" : "Create policy";

    public string Metric { get; set; }

    public string Comparator { get; set; }

    public decimal? Threshold { get; set; }

    /// <summary>Monitoring states have no threshold — they alert on the state itself.</summary>
    public bool IsThresholdVisible => Metric.Length > 0 && !PolicyText.IsBoolean(Metric);

    /// <summary>
    /// IsSelected also depends on this, so an incomplete policy never highlights a template.
    /// </summary>
    public bool CanSave => ValidationMessage is null;

    /// <summary>Whether the policy being drawn up still matches one of the templates.</summary>
    public bool IsSelected(PolicyTemplate template) =>
        CanSave && template.Condition == ToCondition();

    /// <summary>Replaces the drawn-up policy with a template, so a new one can start from it.</summary>
    public void Apply(PolicyTemplate template)
    {
        Metric = template.Condition.Metric;
        // A boolean template leaves Comparator and Threshold untouched, so switching back keeps
        // the earlier values.
        if (!PolicyText.IsBoolean(Metric))
        {
            Comparator = template.Condition.Comparator;
            Threshold = (decimal)template.Condition.Threshold;
        }
    }

    /// <summary>
    /// A null threshold becomes 0, but CanSave is false in that case.
    /// </summary>
    public PolicyCondition ToCondition() => PolicyText.IsBoolean(Metric)
        ? new(Metric, "==", 0)
        : new(Metric, Comparator, (float)(Threshold ?? 0));

    /// <summary>Why the policy can't save — or <c>null</c> once the choices make a complete rule.</summary>
    public string? ValidationMessage
    {
        get
        {
            var metric = PolicyText.Metrics.FirstOrDefault(m => m.Code == Metric);
            if (metric is null)
                return "Choose what to watch.";
            // A boolean metric skips the comparator and threshold checks because ToCondition
            // always saves it as "== 0".
            if (PolicyText.IsBoolean(Metric))
                return null;

            if (!PolicyText.Comparators.Any(c => c.Symbol == Comparator))
                return "Choose a condition.";
            if (Threshold is not { } limit)
                return "Enter a threshold.";
            // The range is 0 to 100 inclusive. The switch below then rejects edge values that
            // never or always fire, for example "> 100" or "<= 100".
            if (limit is < 0 or > 100)
                return "Threshold must be between 0 and 100%.";

            return Comparator switch
            {
                ">" when limit >= 100 => $"{metric.Name} can never be above 100%, so this policy would never alert.",
                "<" when limit <= 0 => $"{metric.Name} can never be below 0%, so this policy would never alert.",
                ">=" when limit <= 0 => "This policy would alert on every computer all the time.",
                "<=" when limit >= 100 => "This policy would alert on every computer all the time.",
                _ => null,
            };
        }
    }
}
