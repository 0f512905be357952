using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelriNor.Console.Services;
using VelriNor.Console.ViewModels.Sessions;

namespace VelriNor.Console.ViewModels.Pages;

/// <summary>
/// The Policies page: the alert rules the server checks on every computer, each with an on/off switch, edit and
/// delete, new rules from the editor, and the last 24 hours' alert count and most-triggered rule.
/// </summary>
public partial class PoliciesViewModel : PageViewModel
{
    // The 24 h count and the most-triggered rule come from this many recent alerts.
    private const int RecentAlertsTake = 500;

    private readonly IAlertClient _alerts;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private bool _isLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private string? _errorText;

    /// <summary>Why the last change (create, toggle, edit, delete) failed.</summary>
    [ObservableProperty] private string? _statusText;

    [ObservableProperty] private string _recentAlertCount = "—";
    [ObservableProperty] private string _mostTriggeredRuleSummary = "—";

    private bool _loaded;

    public PoliciesViewModel(IAlertClient alerts)
    {
        _alerts = alerts;
        Rules.CollectionChanged += (_, _) => OnRulesChanged();
    }

    public ObservableCollection<PolicyRowViewModel> Rules { get; } = [];

    public bool HasRules => Rules.Count > 0;

    /// <summary>Loaded, and there are no rules yet.</summary>
    public bool IsEmpty => _loaded && !IsLoading && ErrorText is null && Rules.Count == 0;

    public int ActiveCount => Rules.Count(r => r.IsEnabled);

    public override Task OnNavigatedToAsync(string? computerId) => LoadAsync();

    [RelayCommand]
    private async Task LoadAsync()
    {
        if (IsLoading) return;
        IsLoading = true;
        try
        {
            // The rules are the page; a failed alert-history read leaves only the figures blank.
            List<AlertRuleData> rules;
            try
            {
                rules = [.. await _alerts.ListAlertRulesAsync()];
                ErrorText = null;
                IsLocked = false;
            }
            catch (Exception ex)
            {
                IsLocked = SessionErrors.IsDenied(ex);
                ErrorText = Describe(ex, "view policies");
                return;
            }

            Rules.Clear();
            foreach (var rule in rules)
                Rules.Add(new PolicyRowViewModel(rule, _alerts, message => StatusText = message));
            _loaded = true;

            try
            {
                var (alerts, _) = await _alerts.ListAlertsAsync(RecentAlertsTake);
                var since = DateTimeOffset.UtcNow.AddHours(-24);
                var recent = alerts.Where(a => a.TriggeredAt >= since).ToList();
                RecentAlertCount = recent.Count >= RecentAlertsTake ? $"{RecentAlertsTake}+" : recent.Count.ToString();
                var top = recent
                    .GroupBy(a => a.RuleId)
                    .Select(g => (Rule: rules.FirstOrDefault(r => r.RuleId == g.Key), Count: g.Count()))
                    .Where(x => x.Rule is not null)
                    .OrderByDescending(x => x.Count)
                    .Select(x => x.Rule)
                    .FirstOrDefault();
                MostTriggeredRuleSummary = top is null ? "—" : PolicyText.Summary(top.Metric, top.Comparator, top.Threshold);
            }
            catch (Exception)
            {
                RecentAlertCount = "—";
                MostTriggeredRuleSummary = "—";
            }
        }
        finally
        {
            IsLoading = false;
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    /// <summary>Creates the rule the editor drew up, then reloads the list.</summary>
    public async Task CreatePolicyAsync(PolicyDraft draft)
    {
        try
        {
            await _alerts.CreateAlertRuleAsync(draft.Metric, draft.Threshold, draft.Comparator);
            StatusText = null;
        }
        catch (Exception ex)
        {
            StatusText = Describe(ex, "change policies");
            return;
        }

        await LoadAsync();
    }

    [RelayCommand]
    private async Task DeleteRuleAsync(PolicyRowViewModel rule)
    {
        try
        {
            await _alerts.DeleteAlertRuleAsync(rule.RuleId);
            Rules.Remove(rule);
            StatusText = null;
        }
        catch (Exception ex)
        {
            StatusText = Describe(ex, "delete policies");
        }
    }

    /// <summary>The message for a failed call: a permission line for a denial, otherwise the server's own words.</summary>
    internal static string Describe(Exception ex, string action) =>
        SessionErrors.Describe(ex, $"You don't have permission to {action}.");

    private void OnRulesChanged()
    {
        foreach (var row in Rules)
        {
            row.PropertyChanged -= OnRowChanged;
            row.PropertyChanged += OnRowChanged;
        }

        OnPropertyChanged(nameof(HasRules));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(ActiveCount));
    }

    private void OnRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(PolicyRowViewModel.IsEnabled) or "" or null)
            OnPropertyChanged(nameof(ActiveCount));
    }
}
