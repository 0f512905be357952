using CommunityToolkit.Mvvm.ComponentModel;
using VelriNor.Console.Services;

namespace VelriNor.Console.ViewModels.Pages;

/// <summary>One alert as the Dashboard and Monitoring pages list it.</summary>
public partial class AlertRowViewModel : ObservableObject
{
    [ObservableProperty] private bool _isAcknowledged;

    public AlertRowViewModel(AlertItemData data)
    {
        Data = data;
        _isAcknowledged = data.Acknowledged;
    }

    public AlertItemData Data { get; }
    public string AlertId => Data.AlertId;
    public string Severity => Data.Severity;
    public string Message => Data.Message;
    public string ComputerId => Data.ComputerId;
    public string Hostname => Data.Hostname;
    public DateTimeOffset TriggeredAt => Data.TriggeredAt;
    public string RaisedAt => Data.TriggeredAt.ToLocalTime().ToString("g");

    /// <summary>A rule's alert or a message from the computer's user (which has no rule).</summary>
    public string AlertType => string.IsNullOrEmpty(Data.RuleId) ? "User message" : "Policy";
}
