using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelriNor.Console.Services;
using VelriNor.Console.ViewModels.Sessions;
using VelriNor.Shared.Common;

namespace VelriNor.Console.ViewModels.Pages;

/// <summary>
/// The Deployment page: a new deployment (an uploaded .exe/.msi installer with its arguments, or a script or
/// installer path run as the chosen package type) sent to the ticked computers, and the recent deployments with
/// each target's status, refreshed while the page is shown.
/// </summary>
public partial class DeploymentsViewModel : PageViewModel
{
    public const string InstallerUploadType = "Upload installer";
    public const string ManualType = "Script or path";
    /// <summary>
    /// 2 GiB is 2,147,483,648 bytes, one more than int.MaxValue, so the value must be a long.
    /// </summary>
    private const long MaxInstallerBytes = 2L * 1024 * 1024 * 1024;
    private const string Denied = "You don't have permission to run deployments.";
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(5);

    private readonly IDeploymentClient _deployments;
    private readonly IComputerDirectoryClient _directory;
    private CancellationTokenSource? _watch;
    private string? _installerPath;
    /// <summary>
    /// Set while a refresh runs, so the timer and DeployAsync never overlap two reloads.
    /// </summary>
    private bool _refreshing;

    [ObservableProperty] private string? _name;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsManualMode), nameof(IsInstallerUpload))]
    private string? _selectedType = InstallerUploadType;

    [ObservableProperty] private string? _selectedPackageType = "powershell";
    [ObservableProperty] private string _installerFileName = "No file chosen";
    [ObservableProperty] private string _installerFileSize = string.Empty;
    [ObservableProperty] private string? _installerArguments;
    [ObservableProperty] private string? _argumentsHint;
    [ObservableProperty] private string? _scriptOrPath;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DeployButtonText))]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DeployButtonText))]
    private bool _isUploading;

    /// <summary>0–100 while the installer goes to the server.</summary>
    [ObservableProperty] private double _uploadProgress;

    [ObservableProperty] private string? _errorMessage;

    public DeploymentsViewModel(IDeploymentClient deployments, IComputerDirectoryClient directory)
    {
        _deployments = deployments;
        _directory = directory;
    }

    public IReadOnlyList<string> DeploymentTypes { get; } = [InstallerUploadType, ManualType];

    /// <summary>How the agent runs a manual deployment's text: a PowerShell script, or the path of an installer.</summary>
    public IReadOnlyList<string> PackageTypes { get; } = ["powershell", "msi", "exe"];

    public bool IsInstallerUpload => SelectedType == InstallerUploadType;
    public bool IsManualMode => SelectedType == ManualType;
    /// <summary>
    /// Not an observable property; changes are announced by hand in SetInstallerFile and
    /// DeployAsync.
    /// </summary>
    public bool HasInstallerFile => _installerPath is not null;
    public string DeployButtonText => IsUploading ? "Uploading…" : IsBusy ? "Deploying…" : "Deploy";

    public ObservableCollection<TargetComputerViewModel> Targets { get; } = [];
    public ObservableCollection<DeploymentRowViewModel> Deployments { get; } = [];

    public override async Task OnNavigatedToAsync(string? computerId)
    {
        // Targets load before deployments; the auto-refresh restarts afterwards.
        await LoadTargetsAsync(computerId);
        await RefreshAsync();
        // Cancels an earlier watch, so repeated navigation keeps a single refresh loop.
        _watch?.Cancel();
        _watch = new CancellationTokenSource();
        _ = AutoRefreshAsync(_watch.Token);
    }

    public override void OnNavigatedFrom()
    {
        _watch?.Cancel();
        _watch = null;
    }

    /// <summary>Takes the installer the operator picked; its kind fills in the silent switch when one is known.</summary>
    public void SetInstallerFile(string localPath)
    {
        var file = new FileInfo(localPath);
        // A missing file counts as size 0 and gets the "empty" message.
        var size = file.Exists ? file.Length : 0;
        // Checks run in order: extension (ignoring case, so ".MSI" passes), then empty, then over
        // 2 GB.
        ErrorMessage = file.Extension.ToLowerInvariant() is not (".exe" or ".msi") ? "Choose an .exe or .msi installer."
            : size <= 0 ? "That file is empty."
            : size > MaxInstallerBytes ? "Installers can be at most 2 GB."
            : null;
        // A rejected file leaves any earlier chosen installer in place.
        if (ErrorMessage is not null) return;

        _installerPath = localPath;
        InstallerFileName = file.Name;
        InstallerFileSize = FormatSize(size);
        var kind = InstallerDetector.Detect(localPath);
        // Overwrites any arguments typed for the previous file.
        InstallerArguments = InstallerDetector.SilentArguments(kind);
        ArgumentsHint = kind switch
        {
            InstallerKind.Msi => "Windows Installer package — installs silently (/qn /norestart) automatically.",
            InstallerKind.Unknown => "Installer type not recognised — enter its silent switch (e.g. /S, /quiet, /silent), "
                + "otherwise it will wait for input on a hidden screen and fail.",
            _ => $"Detected {InstallerDetector.DisplayName(kind)} installer — silent switch filled in.",
        };
        OnPropertyChanged(nameof(HasInstallerFile));
    }

    [RelayCommand]
    private async Task DeployAsync()
    {
        var targets = Targets.Where(t => t.IsSelected).Select(t => t.ComputerId).ToList();
        // The first failing check wins, and only its message is shown.
        ErrorMessage = string.IsNullOrWhiteSpace(Name) ? "Give the deployment a name."
            : IsManualMode && string.IsNullOrWhiteSpace(ScriptOrPath) ? "Enter a script or an installer path."
            : IsInstallerUpload && _installerPath is null ? "Choose an installer file."
            : targets.Count == 0 ? "Select at least one target computer."
            : null;
        // A click while a deploy is running stops here after validation.
        if (ErrorMessage is not null || IsBusy) return;

        IsBusy = true;
        try
        {
            var name = Name!.Trim();
            if (IsInstallerUpload)
            {
                // The file goes to the server first, so the deployment carries its package id, not the bytes.
                UploadProgress = 0;
                IsUploading = true;
                // Progress reports a fraction of 0–1 shown as a percentage, so 0.42 gives 42; it
                // is clamped to 0–100.
                var package = await _deployments.UploadPackageAsync(
                    _installerPath!, new Progress<double>(fraction => UploadProgress = Math.Clamp(fraction * 100, 0, 100)));
                IsUploading = false;
                await _deployments.CreateInstallerDeploymentAsync(name, package.PackageId, InstallerArguments?.Trim(), targets);
                // The form is cleared only after the deployment is created. If creation fails, the
                // chosen file stays for another try.
                _installerPath = null;
                InstallerFileName = "No file chosen";
                InstallerFileSize = string.Empty;
                InstallerArguments = null;
                ArgumentsHint = null;
                OnPropertyChanged(nameof(HasInstallerFile));
            }
            else
            {
                // With no package type chosen, the first type, "powershell", is used.
                await _deployments.CreateDeploymentAsync(name, SelectedPackageType ?? PackageTypes[0], ScriptOrPath!, targets);
                ScriptOrPath = null;
            }

            // Clears the name and all ticks only after success.
            Name = null;
            foreach (var target in Targets) target.IsSelected = false;
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Could not create the deployment: " + SessionErrors.Describe(ex, Denied);
        }
        finally
        {
            // Reset here as well, so an upload that throws never leaves "Uploading…" on the
            // button.
            IsUploading = false;
            IsBusy = false;
        }
    }

    /// <summary>Lists the computers to target, keeping the ticks already made and ticking the one navigation names.</summary>
    private async Task LoadTargetsAsync(string? computerId)
    {
        // Keeps the current ticks across a reload and adds the computer the navigation names.
        var selected = Targets.Where(t => t.IsSelected).Select(t => t.ComputerId).ToHashSet();
        if (computerId is not null) selected.Add(computerId);
        try
        {
            var computers = await _directory.ListComputersAsync();
            // The list is cleared only after the fetch succeeds, so a failure keeps the previous
            // targets.
            Targets.Clear();
            // Sorted by host name, ignoring case.
            foreach (var computer in computers.OrderBy(c => c.Hostname, StringComparer.OrdinalIgnoreCase))
                Targets.Add(new TargetComputerViewModel(computer.ComputerId, computer.Hostname)
                {
                    IsSelected = selected.Contains(computer.ComputerId),
                });
        }
        catch (Exception ex)
        {
            ErrorMessage = SessionErrors.Describe(ex, "You don't have permission to view computers, so no targets can be listed.");
        }
    }

    private async Task RefreshAsync()
    {
        // A refresh that arrives while one is running is dropped, not queued.
        if (_refreshing) return;
        _refreshing = true;
        try
        {
            var list = await _deployments.ListDeploymentsAsync();
            Deployments.Clear();
            foreach (var deployment in list)
                Deployments.Add(new DeploymentRowViewModel(deployment));
            // A successful load lifts a lock set by an earlier denial.
            IsLocked = false;
        }
        catch (Exception ex)
        {
            IsLocked = SessionErrors.IsDenied(ex);
            ErrorMessage = "Could not load deployments: " + SessionErrors.Describe(ex, Denied);
        }
        finally
        {
            _refreshing = false;
        }
    }

    private async Task AutoRefreshAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(RefreshInterval);
        try
        {
            // Each refresh is awaited before waiting for the next tick.
            while (await timer.WaitForNextTickAsync(ct))
                await RefreshAsync();
        }
        catch (OperationCanceledException)
        {
            // The page was left.
        }
    }

    /// <summary>
    /// Examples: 500 gives "500 bytes", 2,048 gives "2 KB", 1,572,864 gives "1.5 MB", and
    /// 1,610,612,736 gives "1.5 GB". The decimal separator follows the current culture.
    /// </summary>
    private static string FormatSize(long bytes) => bytes switch
    {
        >= 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024 * 1024):0.##} GB",
        >= 1024L * 1024 => $"{bytes / (1024.0 * 1024):0.#} MB",
        >= 1024L => $"{bytes / 1024.0:0} KB",
        _ => $"{bytes} bytes",
    };
}
