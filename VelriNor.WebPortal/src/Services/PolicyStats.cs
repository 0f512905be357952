/*
 * Counts the alerts triggered in the 24 hours up to now, bound inclusively. It also summarises the
 * rule behind most of them. The summary is a dash when there are no recent alerts or none of them
 * matches a known rule.
 */
using VelriNor.Console.Services;
using VelriNor.Console.ViewModels.Pages;

namespace VelriNor.WebPortal.Services;

/// <summary>The policies page's "Last 24 hours" summary — raised alerts and the rule that fired most.</summary>
public static class PolicyStats
{
    public static (int Count, string Top) Compute(
        IEnumerable<AlertItemData> alerts, IEnumerable<AlertRuleData> rules, DateTimeOffset now)
    {
        var since = now.AddHours(-24);
        var recent = alerts.Where(a => a.TriggeredAt >= since).ToList();
        // ToDictionary throws if two rules share a RuleId.
        var byId = rules.ToDictionary(r => r.RuleId);
        // When counts tie, the group met first wins, because OrderByDescending is stable.
        var top = recent
            .Where(a => byId.ContainsKey(a.RuleId))
            .GroupBy(a => a.RuleId)
            .OrderByDescending(g => g.Count())
            .Select(g => byId[g.Key])
            .FirstOrDefault();
        return (recent.Count, top is null ? "—" : PolicyText.Summary(top.Metric, top.Comparator, top.Threshold));
    }
}
