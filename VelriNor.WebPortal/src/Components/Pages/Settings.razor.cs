/*
 * Code-behind for a settings page that switches the UI theme through a JavaScript call and exports
 * or imports a JSON backup of the theme and alert rules. Import runs in two steps:
 * PreviewImportAsync reads and parses an uploaded file into _preview, and ApplyImportAsync later
 * applies that preview's plan and clears it. The status and error fields are reset at the start of
 * each step and shown by the page. One cancellation source, cancelled in Dispose, is passed to
 * each client and file-read call so pending work stops when the component goes away.
 */
using VelriNor.Console.Services;
using VelriNor.WebPortal.Auth;
using VelriNor.WebPortal.Components.Shared;
using VelriNor.WebPortal.Services;
using Grpc.Core;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Reflection;

namespace VelriNor.WebPortal.Components.Pages;

public partial class Settings : IDisposable
{
    [Inject] private ILicenseStatusMonitor License { get; set; } = default!;
    [Inject] private ToastService Toasts { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private PortalUser User { get; set; } = default!;
    [Inject] private IAlertClient Alerts { get; set; } = default!;
    [Inject] private IUserClient UserClient { get; set; } = default!;

    private readonly CancellationTokenSource _cts = new();

    private CurrentUserData? _me;
    private string _theme = "dark";

    [CascadingParameter] private UiPreferences? Preferences { get; set; }

    private const long MaxBackupBytes = 1024 * 1024;
    private bool _backupBusy;
    private string? _backupStatus;
    private string? _backupError;
    private readonly List<string> _backupErrors = new();

    private WebImportPreview? _preview;
    private string? _previewFileName;

    /// <summary>
    /// Drops everything after '+' in the informational version, so "1.0.0+meta" becomes "1.0.0";
    /// falls back to "—" when the attribute is absent.
    /// </summary>
    private static readonly string PortalVersion = typeof(Settings).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        .Split('+')[0] ?? "—";

    protected override async Task OnInitializedAsync()
    {
        _theme = Preferences?.Theme ?? "dark";

        // While prerendering, only the theme from the cascading preferences is set and no user
        // lookup is made.
        if (!RendererInfo.IsInteractive)
        {
            return;
        }

        // An RpcException is swallowed unless cancellation was requested, so _me stays null and
        // the page renders without user data.
        try
        {
            _me = await UserClient.GetCurrentUserAsync(_cts.Token);
        }
        catch (RpcException) when (!_cts.IsCancellationRequested)
        {
        }
    }

    // ---- Appearance ---------------------------------------------------------------

    private async Task SetThemeAsync(string theme)
    {
        _theme = theme;
        await JS.InvokeVoidAsync("bradanexPortal.setTheme", theme);
    }

    // ---- Backup & restore ---------------------------------------------------------

    private async Task ExportAsync()
    {
        var rules = await Alerts.ListAlertRulesAsync(_cts.Token);
        var json = WebSettingsBackup.Export(PortalVersion, _theme, rules, DateTimeOffset.Now);
        await JS.InvokeVoidAsync(
            "bradanexPortal.saveTextFile",
            WebSettingsBackup.FileName(DateTimeOffset.Now),
            SettingsBackupFile.JsonMimeType,
            json);

        _backupStatus = "Backup downloaded.";
        Toasts.Show("Settings exported", ToastKind.Success);
    }

    private async Task PreviewImportAsync(InputFileChangeEventArgs e)
    {
        ResetBackupMessages();

        var file = e.File;
        // The size is checked up front for a readable message, and the same limit is passed to
        // OpenReadStream, which enforces it again while reading.
        if (file.Size > MaxBackupBytes)
        {
            _backupError = $"{file.Name} is too large ({file.Size:N0} bytes).";
            return;
        }

        string json;
        try
        {
            await using var stream = file.OpenReadStream(MaxBackupBytes);
            using var reader = new StreamReader(stream);
            json = await reader.ReadToEndAsync(_cts.Token);
        }
        catch (IOException ex)
        {
            _backupError = $"{file.Name} could not be read: {ex.Message}";
            return;
        }
        catch (OperationCanceledException)
        {
            // The component is gone; there is no UI to report this on.
            return;
        }

        // Parse returns null and sets error when the JSON is unusable; the ignored desktop
        // settings are passed on to Preview.
        var backup = WebSettingsBackup.Parse(json, out var error, out var ignoredDesktopSettings);
        if (backup is null)
        {
            _backupError = error;
            return;
        }

        // The preview is computed against the rules and theme current at preview time, not at
        // apply time.
        var rules = await Alerts.ListAlertRulesAsync(_cts.Token);
        var preview = WebSettingsBackup.Preview(backup, _theme, rules, ignoredDesktopSettings);

        _previewFileName = file.Name;
        _preview = preview;
    }

    private void CancelImport()
    {
        _preview = null;
        _previewFileName = null;
    }

    private async Task ApplyImportAsync()
    {
        // Ignores calls with no pending preview or while an apply is already running, such as a
        // double click.
        if (_preview is not { } preview || _backupBusy)
        {
            return;
        }

        ResetBackupMessages();
        _backupBusy = true;
        try
        {
            // Per-item failures are collected in _backupErrors, and the return value counts only
            // the rules that were imported.
            var imported = await WebSettingsBackup.ApplyRulesAsync(preview.Plan, Alerts, _backupErrors, _cts.Token);

            var appliedTheme = false;
            if (preview.Plan.NewTheme is { } newTheme)
            {
                // A plan theme of "Light" maps to "light"; any other value maps to "dark".
                await SetThemeAsync(newTheme == "Light" ? "light" : "dark");
                appliedTheme = true;
            }

            // For example, one rule imported plus a theme change gives "Imported 1 policy, theme
            // updated."
            _backupStatus = $"Imported {imported} {(imported == 1 ? "policy" : "policies")}" +
                            $"{(appliedTheme ? ", theme updated" : string.Empty)}.";
            if (_backupErrors.Count > 0)
            {
                _backupError = $"{_backupErrors.Count} item(s) could not be imported:";
            }

            Toasts.Show("Backup imported", _backupErrors.Count > 0 ? ToastKind.Warning : ToastKind.Success);
            // The preview is cleared only after a completed apply; on cancellation it is kept.
            CancelImport();
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Runs even when an exception escapes, so the busy flag never stays set.
            _backupBusy = false;
        }
    }

    private void ResetBackupMessages()
    {
        _backupStatus = _backupError = null;
        _backupErrors.Clear();
    }

    public void Dispose()
    {
        // Cancel comes before Dispose so pending calls observe the cancellation.
        _cts.Cancel();
        _cts.Dispose();
    }
}
