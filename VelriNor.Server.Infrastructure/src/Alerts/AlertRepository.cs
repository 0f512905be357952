/*
 * Stores and queries alert rules and alert records through an Entity Framework Core context. The
 * first group of methods works across all tenants: it reads enabled rules, finds which rule and
 * computer pairs already have an unresolved alert, bulk-resolves alerts and adds new ones. The
 * remaining methods are scoped to one tenant. They list, count and acknowledge alerts, and they
 * list, add, update and delete rules. Alerts carry no tenant of their own, so they are scoped by
 * joining each alert to its computer's tenant.
 */
using VelriNor.Server.Application.Alerts;
using VelriNor.Server.Domain;
using VelriNor.Server.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace VelriNor.Server.Infrastructure.Alerts;

public class AlertRepository(VelriNorDbContext db) : IAlertRepository
{
    public async Task<IReadOnlyList<AlertRule>> GetEnabledRulesAsync(CancellationToken ct = default)
        => await db.AlertRules.Where(r => r.IsEnabled).ToListAsync(ct);

    /// <summary>
    /// Alerts missing either id are skipped, and Distinct removes duplicate pairs in the database
    /// before the hash set is built.
    /// </summary>
    public async Task<IReadOnlySet<(Guid RuleId, Guid ComputerId)>> GetOpenAlertKeysAsync(CancellationToken ct = default)
    {
        var rows = await db.Alerts.Where(a => a.ResolvedAt == null && a.RuleId != null && a.ComputerId != null)
            .Select(a => new { RuleId = a.RuleId!.Value, ComputerId = a.ComputerId!.Value }).Distinct().ToListAsync(ct);
        return rows.Select(r => (r.RuleId, r.ComputerId)).ToHashSet();
    }

    public async Task ResolveOpenAlertsAsync(Guid ruleId, Guid computerId, CancellationToken ct = default)
    {
        // ExecuteUpdateAsync sends one UPDATE statement straight to the database without the
        // change tracker or SaveChangesAsync. Every open alert for the pair gets the same
        // timestamp, and no matching rows is not an error.
        await db.Alerts.Where(a => a.RuleId == ruleId && a.ComputerId == computerId && a.ResolvedAt == null)
            .ExecuteUpdateAsync(s => s.SetProperty(a => a.ResolvedAt, DateTimeOffset.UtcNow), ct);
    }

    public async Task AddAlertAsync(Alert alert, CancellationToken ct = default)
    {
        db.Alerts.Add(alert);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Because this is an inner join, alerts with a null ComputerId or an unknown computer never
    /// appear in tenant-scoped counts or acknowledgements.
    /// </summary>
    private IQueryable<Alert> AlertsForTenant(Guid tenantId)
        => from a in db.Alerts
           join c in db.Computers on a.ComputerId equals c.Id
           where c.TenantId == tenantId
           select a;

    // ─── Alerts ───

    public async Task<IReadOnlyList<AlertDto>> ListRecentAsync(
        Guid tenantId, int take, bool unacknowledgedOnly = false, CancellationToken ct = default)
    {
        // When unacknowledgedOnly is false the second filter is always true, and sorting newest
        // first before Take returns the most recent alerts.
        var query = from a in db.Alerts
                    join c in db.Computers on a.ComputerId equals c.Id
                    where c.TenantId == tenantId
                    where !unacknowledgedOnly || a.AcknowledgedAt == null
                    orderby a.TriggeredAt descending
                    select new
                    {
                        Alert = a,
                        Hostname = c.Hostname,
                    };

        var rows = await query.Take(take).ToListAsync(ct);
        return rows.Select(r => new AlertDto(
            r.Alert.Id,
            r.Alert.Severity,
            r.Alert.Message,
            r.Hostname,
            r.Alert.TriggeredAt,
            r.Alert.AcknowledgedAt.HasValue,
            r.Alert.ComputerId,
            r.Alert.RuleId
        )).ToList();
    }

    public async Task<int> CountUnacknowledgedAsync(Guid tenantId, string minSeverity, CancellationToken ct = default)
    {
        // Treat the configured threshold as an inclusive lower bound: if
        // minSeverity is "warning" we count both warnings and criticals.
        var severities = minSeverity == "critical"
            ? new[] { "critical" }
            : new[] { "critical", "warning" };

        // The check is case-sensitive, so any value other than exactly "critical", such as
        // "Critical" or "info", counts both critical and warning alerts.
        return await AlertsForTenant(tenantId)
            .Where(a => a.AcknowledgedAt == null && severities.Contains(a.Severity))
            .CountAsync(ct);
    }

    public async Task<bool> AcknowledgeAsync(Guid tenantId, Guid alertId, Guid userId, CancellationToken ct = default)
    {
        // An alert belonging to another tenant returns false just like a missing id. The alert is
        // tracked, so the assignments below are saved, and acknowledging again overwrites the time
        // and user.
        var alert = await AlertsForTenant(tenantId).FirstOrDefaultAsync(a => a.Id == alertId, ct);
        if (alert is null) return false;
        alert.AcknowledgedAt = DateTimeOffset.UtcNow;
        alert.AcknowledgedBy = userId;
        await db.SaveChangesAsync(ct);
        return true;
    }

    // ─── Rules ───

    public async Task<IReadOnlyList<AlertRule>> ListRulesAsync(Guid tenantId, CancellationToken ct = default)
        => await db.AlertRules.Where(r => r.TenantId == tenantId).ToListAsync(ct);

    public async Task AddRuleAsync(AlertRule rule, CancellationToken ct = default)
    {
        db.AlertRules.Add(rule);
        await db.SaveChangesAsync(ct);
    }

    public async Task<bool> UpdateRuleAsync(
        Guid tenantId, Guid ruleId, float threshold, bool isEnabled, CancellationToken ct = default,
        string? metric = null, string? comparator = null)
    {
        // A rule that belongs to another tenant is treated as not found.
        var rule = await db.AlertRules
            .FirstOrDefaultAsync(r => r.Id == ruleId && r.TenantId == tenantId, ct);
        if (rule is null) return false;
        rule.Threshold = threshold;
        rule.IsEnabled = isEnabled;
        // A null metric or comparator keeps the stored value, while threshold and isEnabled are
        // always overwritten.
        rule.Metric = metric ?? rule.Metric;
        rule.Comparator = comparator ?? rule.Comparator;
        await db.SaveChangesAsync(ct);
        return true;
    }

    public async Task<bool> DeleteRuleAsync(Guid tenantId, Guid ruleId, CancellationToken ct = default)
    {
        var rule = await db.AlertRules
            .FirstOrDefaultAsync(r => r.Id == ruleId && r.TenantId == tenantId, ct);
        if (rule is null) return false;
        db.AlertRules.Remove(rule);
        await db.SaveChangesAsync(ct);
        return true;
    }
}
