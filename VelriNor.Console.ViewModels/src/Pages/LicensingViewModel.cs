using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelriNor.Console.Services;

namespace VelriNor.Console.ViewModels.Pages;

/// <summary>
/// The Licensing page: the server's licence as it reports it (edition, status, seats, expiry), the installation id,
/// applying a key or a .dvmlic file, the history and the plans, as the portal's Licensing page shows them. The
/// installation id, applying and the history are for roles with licensing.manage: the server hands the id only to them.
/// </summary>
public partial class LicensingViewModel(ILicenseClient licenses, ILicenseStatusMonitor monitor) : PageViewModel
{
    /// <summary>A licence file is small; anything larger is not one.</summary>
    private const int MaxLicenseFileChars = 64 * 1024;

    [ObservableProperty] private LicenseStatusData? _status;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _historyError;
    [ObservableProperty] private string? _licenseKeyText;
    [ObservableProperty] private bool _isApplying;
    [ObservableProperty] private string? _applyMessage;
    [ObservableProperty] private bool _applyFailed;

    public ObservableCollection<LicenseHistoryRowViewModel> History { get; } = [];
    public ObservableCollection<LicensePlanItem> Plans { get; } = [];
    public bool HasPlans => Plans.Count > 0;

    internal static string Date(DateTimeOffset when) => when.UtcDateTime.ToString("MMM d, yyyy");

    public bool HasLicenseInfo => Status is not null;
    public bool CanManageLicensing => Status?.InstallationId is not null;
    public bool ShowPermissionHint => HasLicenseInfo && !CanManageLicensing;
    public string? InstallationId => Status?.InstallationId;

    public string EditionName => Status is { } s ? LicenseDisplay.EditionText(s) : string.Empty;
    public string StatusLabel => Status is { } s ? LicenseDisplay.PillText(s) : string.Empty;
    public string StatusTone => Status is { } s ? LicenseDisplay.PillTone(s) : string.Empty;
    public string EditionDescription => Status is { } s ? s.TypeLabel + (s.IsBuiltInTrial ? " (built-in trial)" : "") : string.Empty;
    public string ExpiresText => Status?.ExpiresAt is { } at ? Date(at) : "Never";
    public string ExpiresDetail => Status is { } s ? LicenseDisplay.DaysLeftText(s) : string.Empty;
    public string LicensedTo => string.IsNullOrEmpty(Status?.Customer) ? "—" : Status.Customer;
    public string? LicensedToDetail => string.IsNullOrEmpty(Status?.Email) ? null : Status.Email;
    public string SupportUntilText => Status?.SupportUntil is { } at ? Date(at) : "—";
    public string LicenseId => string.IsNullOrEmpty(Status?.LicenseId) ? "—" : Status.LicenseId;

    public string SeatsText => Status is { } s ? $"{s.SeatsUsed} / {s.Seats}" : string.Empty;
    public string SeatsCaption => Status is { } s ? $"{s.UsagePercent}% of licensed seats in use" : string.Empty;
    public double SeatUsagePercent => Math.Clamp(Status?.UsagePercent ?? 0, 0, 100);
    public string SeatUsageTone => Status is { } s ? LicenseDisplay.SeatsTone(s) : string.Empty;

    /// <summary>The server's own summary of the licence, e.g. why it failed verification.</summary>
    public string? StatusMessage => Status?.Message;

    public string? WarningMessage => Status is { } s && (s.IsOverSeats || s.SeatsUsed > s.Seats)
        ? $"{Math.Max(0, s.SeatsUsed - s.Seats)} more computer(s) are enrolled than the license covers."
        : null;

    public string? DiagnosticText => Status is not { } s ? null : string.Join("\n", new[]
    {
        s.SigningKeyLabel is { } key ? "Verified with " + key : null,
        s.LastOnlineCheckAt is { } at ? $"Last online check {Date(at)}: {s.LastOnlineCheckResult}" : null,
    }.OfType<string>());

    public string SalesEmail => SupportInfo.SupportEmail(Status);

    partial void OnStatusChanged(LicenseStatusData? value) => OnPropertyChanged(string.Empty);

    public override async Task OnNavigatedToAsync(string? computerId)
    {
        // The shell's monitor has the licence already; show it while the page reads it again.
        Status ??= monitor.Current;
        await RefreshAsync();
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        try
        {
            Status = await licenses.GetStatusAsync();
            monitor.Set(Status);
            ErrorMessage = null;
        }
        catch (Exception ex)
        {
            ErrorMessage = AdminErrors.Describe(ex, "view the license");
        }

        await LoadHistoryAsync();
        await LoadPlansAsync();
    }

    private async Task LoadHistoryAsync()
    {
        History.Clear();
        if (!CanManageLicensing) return;
        try
        {
            foreach (var item in await licenses.GetHistoryAsync()) History.Add(new LicenseHistoryRowViewModel(item));
            HistoryError = null;
        }
        catch (Exception ex)
        {
            HistoryError = AdminErrors.Describe(ex, "load the license history");
        }
    }

    private async Task LoadPlansAsync()
    {
        Plans.Clear();
        try
        {
            foreach (var plan in await licenses.GetPlansAsync()) Plans.Add(plan);
        }
        catch (Exception)
        {
            // The plans are decorative: the section stays hidden when they can't be had.
        }

        OnPropertyChanged(nameof(HasPlans));
    }

    [RelayCommand]
    private async Task ApplyLicenseAsync()
    {
        var text = LicenseKeyText?.Trim();
        if (IsApplying || string.IsNullOrEmpty(text)) return;

        IsApplying = true;
        ApplyFailed = false;
        ApplyMessage = null;
        try
        {
            var applied = await licenses.ApplyAsync(text);
            Status = applied.Status;
            monitor.Set(applied.Status);
            LicenseKeyText = null;
            ApplyMessage = !string.IsNullOrWhiteSpace(applied.Message) ? applied.Message
                : applied.ActivatedOnline ? "License activated online and bound to this installation."
                : "License applied.";
            await LoadHistoryAsync();
        }
        catch (Exception ex)
        {
            ApplyFailed = true;
            ApplyMessage = AdminErrors.Describe(ex, "apply the license");
        }
        finally
        {
            IsApplying = false;
        }
    }

    /// <summary>Reads a chosen .dvmlic into the key box, to be applied like a pasted key; the server never sees the file.</summary>
    public async Task LoadLicenseFileAsync(Stream stream)
    {
        ApplyFailed = false;
        ApplyMessage = null;
        using var reader = new StreamReader(stream);
        var buffer = new char[MaxLicenseFileChars + 1];
        var read = await reader.ReadBlockAsync(buffer);
        if (read > MaxLicenseFileChars)
        {
            ApplyFailed = true;
            ApplyMessage = "That file is larger than 64 KB. Choose the .dvmlic file you received.";
            return;
        }

        LicenseKeyText = new string(buffer, 0, read).Trim();
    }

    [RelayCommand]
    private void EmailSales() => Open(SupportInfo.LicenceMailto(Status));

    [RelayCommand]
    private void BuyLicense() => Open(SupportInfo.BuyUrl);

    /// <summary>A plan card's Buy button: the same store page.</summary>
    public IRelayCommand BuyCommand => BuyLicenseCommand;

    private void Open(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception)
        {
            ErrorMessage = $"Couldn't open {url} on this computer.";
        }
    }
}
