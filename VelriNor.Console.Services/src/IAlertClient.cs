/*
 * Declares the alert-rule record and the contract for listing and acknowledging alerts and for
 * creating, updating and deleting rules, which AlertClient implements over gRPC.
 */
namespace VelriNor.Console.Services;

/// <summary>
/// Carries one rule as listed. A rule fires when its Metric compared by Comparator against
/// Threshold holds.
/// </summary>
public record AlertRuleData(
    string RuleId,
    string Metric,
    float Threshold,
    string Comparator,
    bool IsEnabled);

public interface IAlertClient
{
    Task<(IReadOnlyList<AlertItemData> Alerts, int CriticalCount)> ListAlertsAsync(
        int take = 20,
        CancellationToken ct = default,
        bool unacknowledgedOnly = false);

    Task AcknowledgeAsync(string alertId, CancellationToken ct = default);

    Task<IReadOnlyList<AlertRuleData>> ListAlertRulesAsync(CancellationToken ct = default);

    Task CreateAlertRuleAsync(string metric, float threshold, string comparator, CancellationToken ct = default);
    /// <summary>
    /// Changes only the threshold and enabled flag. Changing the metric or comparator needs
    /// UpdateAlertRuleConditionAsync, which an implementation may leave as the throwing default.
    /// </summary>
    Task UpdateAlertRuleAsync(string ruleId, float threshold, bool isEnabled, CancellationToken ct = default);

    Task DeleteAlertRuleAsync(string ruleId, CancellationToken ct = default);

    /// <summary>
    /// Rewrite a rule's full condition — metric, comparator, threshold —
    /// along with its enabled flag. Optional to implement: the default
    /// throws <see cref="NotSupportedException"/>.
    /// </summary>
    Task UpdateAlertRuleConditionAsync(string ruleId, string metric, string comparator, float threshold, bool isEnabled, CancellationToken ct = default)
        => throw new NotSupportedException();
}
