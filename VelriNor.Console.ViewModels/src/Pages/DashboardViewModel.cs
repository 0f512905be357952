using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Grpc.Core;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using VelriNor.Console.Services;
using VelriNor.Console.ViewModels.Sessions;

namespace VelriNor.Console.ViewModels.Pages;

/// <summary>Fleet KPIs, the CPU/RAM trend of online computers and the unacknowledged alerts, re-read every 15 s while shown.</summary>
public partial class DashboardViewModel : PageViewModel
{
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(15);
    private const int AlertTake = 50;

    private readonly IDashboardClient _dashboard;
    private readonly IAlertClient _alerts;
    private readonly KpiViewModel _online = new("Online", "Icon.Online", "success");
    private readonly KpiViewModel _offline = new("Offline", "Icon.Offline", "warning");
    private readonly KpiViewModel _total = new("Computers", "Icon.Computers", "primary");
    private readonly KpiViewModel _sessions = new("Active sessions", "Icon.RemoteSessions", "secondary");
    private CancellationTokenSource? _shown;

    [ObservableProperty] private bool _hasChartData;
    [ObservableProperty] private IEnumerable<ISeries> _healthSeries = [];
    [ObservableProperty] private string? _errorMessage;

    public DashboardViewModel(IDashboardClient dashboard, IAlertClient alerts)
    {
        _dashboard = dashboard;
        _alerts = alerts;
        Kpis = [_online, _offline, _total, _sessions];
    }

    public ObservableCollection<KpiViewModel> Kpis { get; }
    public ObservableCollection<AlertRowViewModel> Alerts { get; } = [];

    public override async Task OnNavigatedToAsync(string? computerId)
    {
        // Cancels any earlier refresh loop first, so repeated navigation never runs two timers.
        OnNavigatedFrom();
        _shown = new CancellationTokenSource();
        // The first load is awaited, and the timer starts after it, so the first re-read comes 15
        // s later.
        await LoadAsync(_shown.Token);
        // Not awaited; the loop ends when this token is cancelled on leaving the page.
        _ = RefreshAsync(_shown.Token);
    }

    public override void OnNavigatedFrom()
    {
        _shown?.Cancel();
        _shown = null;
    }

    private async Task RefreshAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(RefreshInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
                await LoadAsync(ct);
        }
        catch (OperationCanceledException) { }
    }

    private async Task LoadAsync(CancellationToken ct)
    {
        // Permission denied locks the page instead of showing an error, and cancellation on
        // leaving is silent.
        try
        {
            // The three requests run at once. If any fails, nothing below runs, and the KPIs,
            // chart and alerts keep the last good load.
            var summary = _dashboard.GetSummaryAsync(ct);
            var trend = _dashboard.GetFleetTrendAsync(ct);
            var alerts = _alerts.ListAlertsAsync(AlertTake, ct, unacknowledgedOnly: true);
            await Task.WhenAll(summary, trend, alerts);

            var counts = summary.Result;
            _online.Value = counts.OnlineCount.ToString();
            _offline.Value = counts.OfflineCount.ToString();
            _total.Value = counts.TotalCount.ToString();
            _sessions.Value = counts.ActiveSessions.ToString();

            var points = trend.Result;
            // The series are replaced even when the trend is empty; HasChartData tells the view
            // there is nothing to draw.
            HasChartData = points.Count > 0;
            HealthSeries =
            [
                new LineSeries<double> { Name = "CPU", Values = points.Select(p => (double)p.AvgCpuPct).ToArray() },
                new LineSeries<double> { Name = "RAM", Values = points.Select(p => (double)p.AvgRamPct).ToArray() },
            ];

            // The alert list is rebuilt from scratch each time, holding at most 50 unacknowledged
            // alerts.
            Alerts.Clear();
            foreach (var alert in alerts.Result.Alerts)
                Alerts.Add(new AlertRowViewModel(alert));
            // The error clears only after a fully successful load.
            ErrorMessage = null;
        }
        catch (OperationCanceledException) { }
        catch (RpcException ex) when (ex.StatusCode == StatusCode.PermissionDenied) { IsLocked = true; }
        catch (RpcException ex) { ErrorMessage = SessionErrors.Describe(ex); }
    }

    [RelayCommand]
    private async Task AcknowledgeAsync(AlertRowViewModel? row)
    {
        // Guards against acknowledging the same alert twice.
        if (row is null || row.IsAcknowledged) return;
        try
        {
            await _alerts.AcknowledgeAsync(row.AlertId);
            // The row leaves the list only after the server accepts; on failure it stays with an
            // error shown.
            row.IsAcknowledged = true;
            Alerts.Remove(row);
        }
        catch (RpcException ex) { ErrorMessage = SessionErrors.Describe(ex); }
    }
}
