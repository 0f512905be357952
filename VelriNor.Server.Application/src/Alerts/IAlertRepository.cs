/*
 * Declares alert persistence in three groups: a cross-tenant evaluation sweep over enabled rules
 * and open alerts, tenant-scoped alert listing and acknowledgement, and tenant-scoped rule
 * management.
 */
namespace VelriNor.Server.Application.Alerts;

using VelriNor.Server.Domain;

public interface IAlertRepository
{
    // Evaluation-sweep use (all tenants' enabled rules, and the open alerts with both ids).
    Task<IReadOnlyList<AlertRule>> GetEnabledRulesAsync(CancellationToken ct = default);
    /// <summary>
    /// Open alerts come back as a set of rule and computer pairs, so checking whether a pair
    /// already has an open alert is a set lookup.
    /// </summary>
    Task<IReadOnlySet<(Guid RuleId, Guid ComputerId)>> GetOpenAlertKeysAsync(CancellationToken ct = default);
    Task ResolveOpenAlertsAsync(Guid ruleId, Guid computerId, CancellationToken ct = default);
    Task AddAlertAsync(Alert alert, CancellationToken ct = default);

    // Alerts endpoints use.
    Task<IReadOnlyList<AlertDto>> ListRecentAsync(Guid tenantId, int take, bool unacknowledgedOnly = false, CancellationToken ct = default);
    Task<int> CountUnacknowledgedAsync(Guid tenantId, string minSeverity, CancellationToken ct = default);
    Task<bool> AcknowledgeAsync(Guid tenantId, Guid alertId, Guid userId, CancellationToken ct = default);

    // Rules endpoints use.
    Task<IReadOnlyList<AlertRule>> ListRulesAsync(Guid tenantId, CancellationToken ct = default);
    Task AddRuleAsync(AlertRule rule, CancellationToken ct = default);
    /// <summary>
    /// metric and comparator follow the cancellation token and default to null. Callers that set
    /// them must pass ct or use named arguments.
    /// </summary>
    Task<bool> UpdateRuleAsync(Guid tenantId, Guid ruleId, float threshold, bool isEnabled, CancellationToken ct = default, string? metric = null, string? comparator = null);
    Task<bool> DeleteRuleAsync(Guid tenantId, Guid ruleId, CancellationToken ct = default);
}
