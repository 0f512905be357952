using CommunityToolkit.Mvvm.ComponentModel;
using VelriNor.Console.Services;

namespace VelriNor.Console.ViewModels.Pages;

/// <summary>A rule as the console's card reads it: "Alert when" <b>CPU usage</b> "is" <b>above 90%</b> (the view spaces the runs).</summary>
public sealed record PolicyRuleSentence(string Prefix, string Metric, string Comparator, string Threshold);

/// <summary>
/// One alert rule on the Policies page. Turning <see cref="IsEnabled"/> saves it at once and snaps back when the
/// server refuses; <see cref="ApplyEditAsync"/> saves an edited condition.
/// </summary>
public partial class PolicyRowViewModel : ObservableObject
{
    private readonly IAlertClient _alerts;
    private readonly Action<string> _reportError;
    private bool _reverting;

    [ObservableProperty] private AlertRuleData _data;
    [ObservableProperty] private bool _isEnabled;

    public PolicyRowViewModel(AlertRuleData data, IAlertClient alerts, Action<string> reportError)
    {
        _data = data;
        _isEnabled = data.IsEnabled;
        _alerts = alerts;
        _reportError = reportError;
    }

    public string RuleId => Data.RuleId;

    /// <summary>The icon resource for the watched metric.</summary>
    public string DataKey => Data.Metric switch
    {
        "cpu_pct" => "Icon.Cpu",
        "ram_pct" => "Icon.Memory",
        "disk_free_pct" => "Icon.Storage",
        _ => "Icon.Offline",
    };

    public PolicyRuleSentence Sentence
    {
        get
        {
            var s = PolicyText.Sentence(Data.Metric, Data.Comparator, Data.Threshold);
            return new(s.Lead.Trim(), s.Subject, s.Link.Trim(), s.Condition);
        }
    }

    public bool IsCritical => PolicyText.Severity(Data.Metric) == "critical";
    public string SeverityLabel => IsCritical ? "Critical" : "Warning";
    public string Summary => PolicyText.Summary(Data.Metric, Data.Comparator, Data.Threshold);

    public PolicyDraft ToDraft() => new(Data.Metric, Data.Comparator.Trim(), Data.Threshold);

    /// <summary>
    /// Saves an edited condition, keeping the rule's current on/off state. A threshold alone moves with
    /// UpdateAlertRule; a changed metric or comparator needs the full-condition update.
    /// </summary>
    public async Task ApplyEditAsync(PolicyDraft draft)
    {
        try
        {
            if (draft.Metric == Data.Metric && draft.Comparator == Data.Comparator.Trim())
                await _alerts.UpdateAlertRuleAsync(RuleId, draft.Threshold, IsEnabled);
            else
                await _alerts.UpdateAlertRuleConditionAsync(RuleId, draft.Metric, draft.Comparator, draft.Threshold, IsEnabled);
            Data = new AlertRuleData(RuleId, draft.Metric, draft.Threshold, draft.Comparator, IsEnabled);
        }
        catch (Exception ex)
        {
            _reportError(PoliciesViewModel.Describe(ex, "change policies"));
        }
    }

    partial void OnDataChanged(AlertRuleData value) => OnPropertyChanged(string.Empty);

    partial void OnIsEnabledChanged(bool value)
    {
        if (!_reverting) _ = SaveEnabledAsync(value);
    }

    private async Task SaveEnabledAsync(bool enabled)
    {
        try
        {
            await _alerts.UpdateAlertRuleAsync(RuleId, Data.Threshold, enabled);
            Data = Data with { IsEnabled = enabled };
        }
        catch (Exception ex)
        {
            _reverting = true;
            IsEnabled = !enabled;
            _reverting = false;
            _reportError(PoliciesViewModel.Describe(ex, "change policies"));
        }
    }
}
