/*
 * Backs the deployments page: it lists deployments, refreshes them every five seconds, and lets an
 * operator create a script or installer deployment against chosen computers. One page-lifetime
 * token source feeds every server call, the timer loop and the file receive, so disposing the page
 * stops all of them. An installer goes through two stages: the browser file is first staged
 * locally as an InstallerUpload, then CreateAsync streams it to the Server and creates the
 * deployment with the returned package id. Both stages report progress through SetPercent.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using VelriNor.Console.Services;
using VelriNor.WebPortal.Auth;
using VelriNor.WebPortal.Services;

namespace VelriNor.WebPortal.Components.Pages;

[RequirePermission("deployments.execute")]
[Route("/deployments")]
public partial class Deployments : IDisposable
{
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(5);
    private const string Denied = "You don't have permission to run deployments.";

    /// <summary>
    /// Cancelled in Dispose. The catch filters below test it so that errors caused by leaving the
    /// page never set error text.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Holds the ids of the chosen target computers. A set ignores repeated adds, and ids stay
    /// selected even when the filter hides their rows.
    /// </summary>
    private readonly HashSet<string> _selected = [];

    private IReadOnlyList<DeploymentSummaryData>? _deployments;
    private IReadOnlyList<ComputerRow>? _computers;
    private DateTimeOffset? _updatedAt;
    private string? _error;
    private string? _computersError;
    private bool _refreshing;

    // The new-deployment form.
    private bool _formOpen;
    /// <summary>
    /// Chooses the path in CreateAsync: true means an uploaded installer, false means an inline
    /// script.
    /// </summary>
    private bool _installerKind;
    private string _name = string.Empty;
    private string _script = string.Empty;
    private string _arguments = string.Empty;
    private string _filter = string.Empty;
    private string? _formError;
    private bool _creating;
    private InstallerUpload? _upload;           // the file staged on this machine
    private CancellationTokenSource? _receiveCts; // cancels the receive in progress
    private bool _receiving;                      // receiving the file from the browser
    private string _receivingName = string.Empty;
    private int _receivePercent;
    private bool _uploading;                        // sending it to the Server
    private int _uploadPercent;

    protected override async Task OnInitializedAsync()
    {
        // During static prerendering nothing is loaded and no timer is started; the interactive
        // render does that work.
        if (!RendererInfo.IsInteractive) return;
        // Not awaited, so the computer list loads alongside the first deployments refresh. It
        // triggers its own re-render when it finishes.
        _ = LoadComputersAsync();
        await RefreshAsync();
        // The timer starts only after the first refresh, so the initial load and the first tick do
        // not overlap.
        _ = AutoRefreshAsync(_cts.Token);
    }

    /// <summary>Computers matching the filter box, for picking targets.</summary>
    private IEnumerable<ComputerRow> VisibleComputers => (_computers ?? []).Where(c =>
        _filter.Length == 0 ||
        c.Hostname.Contains(_filter.Trim(), StringComparison.OrdinalIgnoreCase) ||
        c.IpAddress.Contains(_filter.Trim(), StringComparison.OrdinalIgnoreCase));

    private async Task LoadComputersAsync()
    {
        try
        {
            var all = await Directory.ListComputersAsync(_cts.Token);
            // Sorted by hostname without regard to case, so "alpha" and "Alpha" sort together.
            _computers = all.OrderBy(c => c.Hostname, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (Exception ex) when (!_cts.IsCancellationRequested)
        {
            _computersError = RpcMessages.Describe(ex, "You don't have permission to view computers, "
                + "so no targets can be listed.");
        }

        // Called through InvokeAsync because this task runs unawaited and may finish after the
        // first render has happened.
        await InvokeAsync(StateHasChanged);
    }

    private async Task RefreshAsync()
    {
        // Skips a call while one is still running, for example a timer tick arriving during the
        // refresh that follows a create.
        if (_refreshing) return;
        _refreshing = true;
        try
        {
            _deployments = await DeploymentClient.ListDeploymentsAsync(_cts.Token);
            _updatedAt = DateTimeOffset.UtcNow;
            _error = null;
        }
        catch (Exception ex) when (!_cts.IsCancellationRequested)
        {
            _error = "Could not load deployments: " + RpcMessages.Describe(ex, Denied);
            // A list that was never set becomes empty, while a previous good list stays on screen
            // beside the error.
            _deployments ??= [];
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
            // When ct is cancelled the wait throws OperationCanceledException, which ends the loop
            // below.
            while (await timer.WaitForNextTickAsync(ct))
            {
                // Runs the refresh and the re-render on the renderer's context, not on the timer's
                // thread.
                await InvokeAsync(async () =>
                {
                    await RefreshAsync();
                    StateHasChanged();
                });
            }
        }
        catch (OperationCanceledException)
        {
            // Navigated away.
        }
    }

    private void Toggle(string computerId, bool on)
    {
        if (on) _selected.Add(computerId);
        else _selected.Remove(computerId);
    }

    /// <summary>
    /// Adds every visible row and leaves already-selected hidden rows selected.
    /// </summary>
    private void SelectAllVisible() =>
        _selected.UnionWith(VisibleComputers.Select(c => c.ComputerId));

    private async Task OnFileChosenAsync(InputFileChangeEventArgs e)
    {
        _formError = null;
        _receiving = true;
        _receivingName = e.File.Name;
        _receivePercent = 0;
        // Linked to the page token so that leaving the page also stops the receive, while
        // CancelReceive stops only this one.
        _receiveCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        try
        {
            // Any file staged earlier is released before the new one is read.
            _upload?.Dispose();
            _upload = null;
            await using var source = e.File.OpenReadStream(InstallerUpload.MaxBytes,
                _receiveCts.Token);
            _upload = await InstallerUpload.ReceiveAsync(source, e.File.Name, e.File.Size,
                new Progress<double>(fraction => SetPercent(ref _receivePercent, fraction)), _receiveCts.Token);
            // Pre-fills the arguments box with the staged installer's silent arguments, which the
            // operator can still edit.
            _arguments = _upload.SilentArguments;
        }
        catch (OperationCanceledException)
        {
            _upload?.Dispose();
            _upload = null;
        }
        catch (InvalidDataException ex)
        {
            _upload?.Dispose();
            _upload = null;
            _formError = ex.Message;
        }
        catch
        {
            _upload?.Dispose();
            _upload = null;
            _formError = "Could not read the installer file — try again.";
        }
        finally
        {
            // Cleared in every case, which turns CancelReceive into a no-op once no receive is
            // running.
            _receiveCts.Dispose();
            _receiveCts = null;
            _receiving = false;
        }
    }

    private void CancelReceive() => _receiveCts?.Cancel();

    /// <summary>Moves a stage's percentage, re-rendering only on a change.</summary>
    private void SetPercent(ref int field, double fraction)
    {
        // Converts a fraction to a whole percent, truncating and clamping. For example 0.456 gives
        // 45, and 1.2 gives 100.
        var value = (int)Math.Clamp(fraction * 100, 0, 100);
        // Repeated progress reports at the same percent cause no re-render.
        if (value == field) return;
        field = value;
        StateHasChanged();
    }

    private async Task CreateAsync()
    {
        var targets = _selected.ToList();
        // The checks run in order and only the first failure is shown. With no name and no
        // targets, only the name message appears.
        _formError = string.IsNullOrWhiteSpace(_name) ? "Give the deployment a name."
            : !_installerKind && string.IsNullOrWhiteSpace(_script) ? "Enter the script to run."
            : _installerKind && _upload == null ? "Choose an installer file."
            : targets.Count == 0 ? "Select at least one target computer."
            : null;
        // The _creating flag prevents a second click from starting a duplicate create.
        if (_formError != null || _creating) return;

        _creating = true;
        try
        {
            if (_installerKind && _upload is { } upload)
            {
                // Stream the file to the Server first, so the dispatch that
                // follows carries a handle rather than the bytes.
                _uploading = true;
                _uploadPercent = 0;
                var pkg = await DeploymentClient.UploadPackageAsync(
                    upload.FilePath,
                    new Progress<double>(p => SetPercent(ref _uploadPercent, p)),
                    _cts.Token);
                // The finally block also clears this flag if the upload throws.
                _uploading = false;

                await DeploymentClient.CreateInstallerDeploymentAsync(
                    _name.Trim(), pkg.PackageId, _arguments.Trim(), targets, _cts.Token);
                // The staged file is released only after the deployment exists. On failure it
                // stays, so the operator can retry without choosing the file again.
                upload.Dispose();
                _upload = null;
                _arguments = string.Empty;
            }
            else
            {
                // Sends the script untrimmed, unlike the name and the installer arguments.
                await DeploymentClient.CreateDeploymentAsync(
                    _name.Trim(), "script", _script, targets, _cts.Token);
                _script = string.Empty;
            }

            // Reads the name here, before the next line clears it.
            Toasts.Show($"Deployment \"{_name.Trim()}\" created", ToastKind.Success);
            _name = string.Empty;
            _selected.Clear();
            _formOpen = false;
            await RefreshAsync();
        }
        catch (Exception ex) when (!_cts.IsCancellationRequested)
        {
            _formError = "Could not create the deployment: " + RpcMessages.Describe(ex, Denied);
        }
        finally
        {
            _uploading = false;
            _creating = false;
        }
    }

    /// <summary>
    /// Example: Succeeded 3, Failed 1, total 5 gives "3/5 succeeded, 1 failed". Counts of zero are
    /// left out.
    /// </summary>
    private static string SummaryText(DeploymentSummaryData d, int total) =>
        $"{d.Succeeded}/{total} succeeded"
        + (d.Failed > 0 ? $", {d.Failed} failed" : string.Empty)
        + (d.Running > 0 ? $", {d.Running} running" : string.Empty)
        + (d.Queued > 0 ? $", {d.Queued} queued" : string.Empty);

    /// <summary>
    /// A target's status as the operator reads it — 3010 and 1641 are
    /// Windows Installer's "done, restart required", not a failure.
    /// </summary>
    private static string DescribeStatus(string status, int? exitCode) => status switch
    {
        "queued" => "Queued",
        "running" => "Running",
        "downloading" => "Downloading",
        "installing" => "Installing",
        "succeeded" => exitCode is 3010 or 1641 ? "Succeeded — reboot required" : "Succeeded",
        "failed" => "Failed",
        _ => status,
    };

    /// <summary>
    /// Gives a reboot-required success the warning tone. Statuses not listed, such as downloading
    /// or installing, fall back to info.
    /// </summary>
    private static string StatusTone(string status, int? exitCode) => status switch
    {
        "succeeded" => exitCode is 3010 or 1641 ? "warning" : "success",
        "failed" => "danger",
        "queued" => "neutral",
        _ => "info",
    };

    /// <summary>
    /// Example: 1,572,864 bytes is at least 1 MB but below 1 GB, which gives "1.5 MB".
    /// </summary>
    private static string FormatSize(long bytes) => bytes switch
    {
        >= 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024 * 1024):0.##} GB",
        >= 1024L * 1024 => $"{bytes / (1024.0 * 1024):0.#} MB",
        >= 1024L => $"{bytes / 1024.0:0} KB",
        _ => $"{bytes} bytes",
    };

    [Inject] private ToastService Toasts { get; set; } = default!;
    [Inject] private IComputerDirectoryClient Directory { get; set; } = default!;
    [Inject] private IDeploymentClient DeploymentClient { get; set; } = default!;

    /// <summary>
    /// Cancels all work first, then disposes the token source and any file still staged.
    /// </summary>
    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
        _upload?.Dispose();
    }
}
