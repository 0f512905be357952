using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelriNor.Console.ViewModels.Pages;

/// <summary>
/// An alert rule's condition as the editor hands it back; equal drafts mean nothing changed. A computer-offline
/// rule has no threshold and is saved as <c>== 0</c>.
/// </summary>
public sealed record PolicyDraft(string Metric, string Comparator, float Threshold);

public sealed record MetricOption(string Code, string Label);

public sealed record ComparatorOption(string Symbol, string Label);

/// <summary>A common policy the editor can start from; selected while the choices still match it.</summary>
public partial class PolicyTemplateViewModel(string name, string description, PolicyDraft draft) : ObservableObject
{
    [ObservableProperty] private bool _isSelected;

    public string Name { get; } = name;
    public string Description { get; } = description;
    public PolicyDraft Draft { get; } = draft;
}

/// <summary>
/// The PolicyEditorDialog's state: a new policy (starting from the first template) or an existing rule's
/// condition, the metric/comparator/threshold choices and why they can't be saved yet.
/// </summary>
public partial class PolicyEditorViewModel : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasThreshold), nameof(ValidationError), nameof(CanSave))]
    private MetricOption? _selectedMetric;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ValidationError), nameof(CanSave))]
    private ComparatorOption? _selectedComparator;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ValidationError), nameof(CanSave))]
    private decimal? _threshold;

    public PolicyEditorViewModel(PolicyDraft? original)
    {
        IsEdit = original is not null;
        var start = original ?? Templates[0].Draft;
        var boolean = PolicyText.IsBoolean(start.Metric);
        _selectedMetric = Metrics.FirstOrDefault(m => m.Code == start.Metric);
        _selectedComparator = Comparators.FirstOrDefault(c => c.Symbol == start.Comparator.Trim())
                              ?? (boolean ? Comparators[0] : null);
        _threshold = boolean ? 90 : (decimal)start.Threshold;
        MarkTemplates();
    }

    public bool IsEdit { get; }
    public string Title => IsEdit ? "Edit policy" : "New policy";
    public string SaveLabel => IsEdit ? "Save changes" : "Create policy";

    public IReadOnlyList<PolicyTemplateViewModel> Templates { get; } =
    [
        new("High CPU", "CPU usage above 90%", new("cpu_pct", ">", 90)),
        new("High memory", "Memory usage above 85%", new("ram_pct", ">", 85)),
        new("Low disk space", "Any disk below 10% free", new("disk_free_pct", "<", 10)),
        new("Computer offline", "The agent stops reporting", new(PolicyText.Offline, "==", 0)),
    ];

    public IReadOnlyList<MetricOption> Metrics { get; } =
        PolicyText.Metrics.Select(m => new MetricOption(m.Code, m.Name)).ToList();

    public IReadOnlyList<ComparatorOption> Comparators { get; } =
        PolicyText.Comparators.Select(c => new ComparatorOption(c.Symbol, c.Word)).ToList();

    /// <summary>A state (computer offline) alerts on itself and has no comparator or threshold.</summary>
    public bool HasThreshold => SelectedMetric is { } metric && !PolicyText.IsBoolean(metric.Code);

    public bool CanSave => ValidationError is null;

    /// <summary>Why the choices can't be saved, or null once they make a rule that can alert.</summary>
    public string? ValidationError
    {
        get
        {
            if (SelectedMetric is not { } metric) return "Choose what to watch.";
            if (PolicyText.IsBoolean(metric.Code)) return null;
            if (SelectedComparator is not { } comparator) return "Choose a condition.";
            if (Threshold is not { } limit) return "Enter a threshold.";
            if (limit is < 0 or > 100) return "Threshold must be between 0 and 100%.";
            return comparator.Symbol switch
            {
                ">" when limit >= 100 => $"{metric.Label} can never be above 100%, so this policy would never alert.",
                "<" when limit <= 0 => $"{metric.Label} can never be below 0%, so this policy would never alert.",
                ">=" when limit <= 0 => "This policy would alert on every computer all the time.",
                "<=" when limit >= 100 => "This policy would alert on every computer all the time.",
                _ => null,
            };
        }
    }

    public PolicyDraft ToDraft() => SelectedMetric is { } metric && PolicyText.IsBoolean(metric.Code)
        ? new(metric.Code, "==", 0)
        : new(SelectedMetric?.Code ?? string.Empty, SelectedComparator?.Symbol ?? string.Empty, (float)(Threshold ?? 0));

    [RelayCommand]
    private void ApplyTemplate(PolicyTemplateViewModel template)
    {
        SelectedMetric = Metrics.First(m => m.Code == template.Draft.Metric);
        if (!PolicyText.IsBoolean(template.Draft.Metric))
        {
            SelectedComparator = Comparators.First(c => c.Symbol == template.Draft.Comparator);
            Threshold = (decimal)template.Draft.Threshold;
        }
    }

    partial void OnSelectedMetricChanged(MetricOption? value) => MarkTemplates();
    partial void OnSelectedComparatorChanged(ComparatorOption? value) => MarkTemplates();
    partial void OnThresholdChanged(decimal? value) => MarkTemplates();

    private void MarkTemplates()
    {
        var draft = CanSave ? ToDraft() : null;
        foreach (var template in Templates)
            template.IsSelected = template.Draft == draft;
    }
}
