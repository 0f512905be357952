/*
 * Turns console alert operations into calls on the gRPC alert service and converts the protobuf
 * replies into console records. Each request method builds a new service client from the
 * provider's call invoker, sends one request and awaits it. The injected provider is the only
 * state kept, so the calls are independent and need no set order. Both update methods use the same
 * update call: one sends only the threshold and enabled flag, and the other also sends the metric
 * and comparator.
 */
using VelriNor.Shared.Contracts.Grpc;

namespace VelriNor.Console.Services;

/// <summary>
/// Protobuf-backed <see cref="IAlertClient"/>: lists and acknowledges alerts
/// and manages alert rules.
/// </summary>
public class AlertClient : IAlertClient
{
    private readonly IServerChannelProvider _channelProvider;

    public AlertClient(IServerChannelProvider channelProvider) => _channelProvider = channelProvider;

    public async Task<(IReadOnlyList<AlertItemData> Alerts, int CriticalCount)> ListAlertsAsync(
        int take = 20, CancellationToken ct = default, bool unacknowledgedOnly = false)
    {
        // The invoker is fetched again on every call instead of once in the constructor, so each
        // request goes over whatever invoker the provider returns at that moment.
        var client = new VelriNor.Shared.Contracts.Grpc.AlertService.AlertServiceClient(_channelProvider.GetCallInvoker());
        var response = await client.ListAlertsAsync(
            new ListAlertsRequest { Take = take, UnacknowledgedOnly = unacknowledgedOnly }, cancellationToken: ct);

        // Trigger times arrive as milliseconds since the Unix epoch: a value of 1500 becomes 1.5
        // seconds past the epoch at offset zero. ToList runs the projection once, so callers get a
        // fixed list.
        var alerts = response.Alerts.Select(a => new AlertItemData(
            a.AlertId,
            a.Severity,
            a.Message,
            a.Hostname,
            DateTimeOffset.FromUnixTimeMilliseconds(a.TriggeredAtUnixMs),
            a.Acknowledged,
            a.ComputerId,
            a.RuleId)).ToList();

        // The critical count is passed through as the server reports it. It is not counted from
        // the returned alerts.
        return (alerts, response.CriticalCount);
    }

    public async Task AcknowledgeAsync(string alertId, CancellationToken ct = default)
    {
        var client = new VelriNor.Shared.Contracts.Grpc.AlertService.AlertServiceClient(_channelProvider.GetCallInvoker());
        await client.AcknowledgeAlertAsync(new AcknowledgeAlertRequest { AlertId = alertId }, cancellationToken: ct);
    }

    public async Task<IReadOnlyList<AlertRuleData>> ListAlertRulesAsync(CancellationToken ct = default)
    {
        var client = new VelriNor.Shared.Contracts.Grpc.AlertService.AlertServiceClient(_channelProvider.GetCallInvoker());
        var response = await client.ListAlertRulesAsync(new ListAlertRulesRequest(), cancellationToken: ct);
        return response.Rules.Select(r => new AlertRuleData(r.RuleId, r.Metric, r.Threshold, r.Comparator, r.IsEnabled)).ToList();
    }

    public async Task CreateAlertRuleAsync(string metric, float threshold, string comparator, CancellationToken ct = default)
    {
        var client = new VelriNor.Shared.Contracts.Grpc.AlertService.AlertServiceClient(_channelProvider.GetCallInvoker());
        await client.CreateAlertRuleAsync(new CreateAlertRuleRequest { Metric = metric, Threshold = threshold, Comparator = comparator }, cancellationToken: ct);
    }

    /// <summary>
    /// Only RuleId, Threshold and IsEnabled are set. Metric and Comparator stay unset in the
    /// request, so use UpdateAlertRuleConditionAsync to change them.
    /// </summary>
    public async Task UpdateAlertRuleAsync(string ruleId, float threshold, bool isEnabled, CancellationToken ct = default)
    {
        var client = new VelriNor.Shared.Contracts.Grpc.AlertService.AlertServiceClient(_channelProvider.GetCallInvoker());
        await client.UpdateAlertRuleAsync(new UpdateAlertRuleRequest { RuleId = ruleId, Threshold = threshold, IsEnabled = isEnabled }, cancellationToken: ct);
    }

    /// <summary>
    /// Overrides the interface's throwing default and sends every condition field along with the
    /// enabled flag.
    /// </summary>
    public async Task UpdateAlertRuleConditionAsync(
        string ruleId, string metric, string comparator, float threshold, bool isEnabled,
        CancellationToken ct = default)
    {
        var client = new VelriNor.Shared.Contracts.Grpc.AlertService.AlertServiceClient(_channelProvider.GetCallInvoker());
        await client.UpdateAlertRuleAsync(new UpdateAlertRuleRequest
        {
            RuleId = ruleId,
            Metric = metric,
            Comparator = comparator,
            Threshold = threshold,
            IsEnabled = isEnabled,
        }, cancellationToken: ct);
    }

    public async Task DeleteAlertRuleAsync(string ruleId, CancellationToken ct = default)
    {
        var client = new VelriNor.Shared.Contracts.Grpc.AlertService.AlertServiceClient(_channelProvider.GetCallInvoker());
        await client.DeleteAlertRuleAsync(new DeleteAlertRuleRequest { RuleId = ruleId }, cancellationToken: ct);
    }
}
