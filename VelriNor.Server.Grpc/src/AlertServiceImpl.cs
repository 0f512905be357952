using Grpc.Core;

using VelriNor.Server.Application.Alerts;
using VelriNor.Server.Application.Auditing;
using VelriNor.Server.Domain;
using VelriNor.Shared.Contracts.Grpc;

using Microsoft.AspNetCore.Authorization;

namespace VelriNor.Server.Grpc;

/// <summary>gRPC endpoints for alerts and alert rules (permission-gated).</summary>
[Authorize]
public class AlertServiceImpl(IAlertRepository repository, IAuditLogger auditLogger) : AlertService.AlertServiceBase
{
    private readonly IAlertRepository _repository = repository;
    private readonly IAuditLogger _auditLogger = auditLogger;

    /// <summary>Lists recent alerts for the operator's tenant.</summary>
    public override async Task<ListAlertsResponse> ListAlerts(ListAlertsRequest request, ServerCallContext context)
    {
        var tenantId = OperatorContext.TenantId(context);
        var take = request.Take > 0 ? request.Take : 20;
        var alerts = await _repository.ListRecentAsync(tenantId, take, request.UnacknowledgedOnly);
        var critical = await _repository.CountUnacknowledgedAsync(tenantId, "critical");

        var response = new ListAlertsResponse { CriticalCount = critical };
        response.Alerts.AddRange(alerts.Select(a => new AlertItem
        {
            AlertId = a.Id.ToString(),
            Severity = a.Severity,
            Message = a.Message,
            Hostname = a.Hostname ?? string.Empty,
            TriggeredAtUnixMs = a.TriggeredAt.ToUnixTimeMilliseconds(),
            Acknowledged = a.Acknowledged,
            ComputerId = a.ComputerId?.ToString() ?? string.Empty,
            RuleId = a.RuleId?.ToString() ?? string.Empty,
        }));
        return response;
    }

    /// <summary>Acknowledges an alert for the operator's tenant.</summary>
    public override async Task<Ack> AcknowledgeAlert(AcknowledgeAlertRequest request, ServerCallContext context)
    {
        OperatorContext.RequirePermission(context, "alerts.manage");
        var alertId = OperatorContext.ParseId(request.AlertId, "alert_id");
        var tenantId = OperatorContext.TenantId(context);
        var userId = OperatorContext.UserId(context);
        var found = await _repository.AcknowledgeAsync(tenantId, alertId, userId);
        if (!found)
        {
            throw new RpcException(new Status(StatusCode.NotFound, "Alert not found."));
        }
        return new Ack { Success = true };
    }

    /// <summary>Lists alert rules for the operator's tenant.</summary>
    public override async Task<ListAlertRulesResponse> ListAlertRules(ListAlertRulesRequest request, ServerCallContext context)
    {
        var tenantId = OperatorContext.TenantId(context);
        var rules = await _repository.ListRulesAsync(tenantId);
        var response = new ListAlertRulesResponse();
        response.Rules.AddRange(rules.Select(r => new AlertRuleItem
        {
            RuleId = r.Id.ToString(),
            Metric = r.Metric,
            Threshold = r.Threshold,
            Comparator = r.Comparator,
            IsEnabled = r.IsEnabled,
        }));
        return response;
    }

    /// <summary>Creates a new alert rule for the operator's tenant.</summary>
    public override async Task<Ack> CreateAlertRule(CreateAlertRuleRequest request, ServerCallContext context)
    {
        OperatorContext.RequirePermission(context, "alerts.manage");
        var tenantId = OperatorContext.TenantId(context);
        ValidateRule(request.Metric, request.Comparator, request.Threshold);
        var rule = new AlertRule
        {
            TenantId = tenantId,
            Metric = request.Metric,
            Threshold = request.Threshold,
            Comparator = request.Comparator,
        };
        await _repository.AddRuleAsync(rule);
        await _auditLogger.LogAsync(tenantId, OperatorContext.UserId(context),
            "alert_rule.create", "alert_rule", rule.Id,
            new { request.Metric, request.Comparator, request.Threshold });
        return new Ack { Success = true };
    }

    /// <summary>Updates an existing alert rule.</summary>
    public override async Task<Ack> UpdateAlertRule(UpdateAlertRuleRequest request, ServerCallContext context)
    {
        OperatorContext.RequirePermission(context, "alerts.manage");
        var tenantId = OperatorContext.TenantId(context);
        var ruleId = OperatorContext.ParseId(request.RuleId, "rule_id");
        var metric = string.IsNullOrEmpty(request.Metric) ? null : request.Metric;
        var comparator = string.IsNullOrEmpty(request.Comparator) ? null : request.Comparator;

        // Validate the submitted fields against the rule's effective metric (proto3 optional semantics).
        var effectiveMetric = metric
            ?? (await _repository.ListRulesAsync(tenantId)).FirstOrDefault(r => r.Id == ruleId)?.Metric;
        if (effectiveMetric != null || comparator != null)
        {
            ValidateRule(effectiveMetric ?? "cpu_pct", comparator ?? ">", request.Threshold);
        }

        var updated = await _repository.UpdateRuleAsync(tenantId, ruleId, request.Threshold,
            request.IsEnabled, default, metric, comparator);
        if (!updated)
        {
            throw new RpcException(new Status(StatusCode.NotFound, "Alert rule not found."));
        }
        await _auditLogger.LogAsync(tenantId, OperatorContext.UserId(context),
            "alert_rule.update", "alert_rule", ruleId,
            new { request.Threshold, request.IsEnabled, Metric = metric, Comparator = comparator });
        return new Ack { Success = true };
    }

    /// <summary>Deletes an alert rule for the operator's tenant.</summary>
    public override async Task<Ack> DeleteAlertRule(DeleteAlertRuleRequest request, ServerCallContext context)
    {
        OperatorContext.RequirePermission(context, "alerts.manage");
        var tenantId = OperatorContext.TenantId(context);
        var ruleId = OperatorContext.ParseId(request.RuleId, "rule_id");
        var deleted = await _repository.DeleteRuleAsync(tenantId, ruleId);
        if (!deleted)
        {
            throw new RpcException(new Status(StatusCode.NotFound, "Alert rule not found."));
        }
        await _auditLogger.LogAsync(tenantId, OperatorContext.UserId(context),
            "alert_rule.delete", "alert_rule", ruleId);
        return new Ack { Success = true };
    }

    /// <summary>Validates that a rule's metric, comparator and threshold are accepted.</summary>
    internal static void ValidateRule(string metric, string comparator, float threshold)
    {
        if (!AlertMetrics.All.Contains(metric))
        {
            throw new RpcException(new Status(StatusCode.InvalidArgument, $"Unknown metric '{metric}'."));
        }
        if (!AlertMetrics.Comparators.Contains(comparator.Trim()))
        {
            throw new RpcException(new Status(StatusCode.InvalidArgument, $"Unknown comparator '{comparator}'."));
        }
        if (metric != "agent_offline"
            && (!float.IsFinite(threshold) || threshold < 0 || threshold > 100))
        {
            throw new RpcException(new Status(StatusCode.InvalidArgument, "Threshold must be between 0 and 100."));
        }
    }
}
