/*
 * Exports the fleet as a CSV download. ExportAsync fetches the computer list, builds the CSV text,
 * loads a browser module and asks it to save that text, then sets _status or _error for the markup
 * to show. _busy stops a second click from starting an overlapping export. DisposeAsync cancels
 * any pending fetch and releases the loaded module.
 */
using VelriNor.Console.Services;
using VelriNor.WebPortal.Auth;
using VelriNor.WebPortal.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace VelriNor.WebPortal.Components.Pages;

/// <summary>
/// Reports page: export the fleet to CSV. The CSV is built server-side and handed to the
/// browser as a prepared download — nothing is written to the server's disk.
/// </summary>
[RequirePermission("computers.view")]
[Route("/reports")]
public partial class Reports : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// This is cancelled only in DisposeAsync, so a fetch still running when the page goes away
    /// stops instead of finishing.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private IJSObjectReference? _module;
    private bool _busy;
    private string? _status;
    private string? _error;

    [Inject] private ToastService Toasts { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IComputerDirectoryClient Directory { get; set; } = null!;

    private async Task ExportAsync()
    {
        if (_busy) { return; }
        _busy = true;
        _status = null;
        try
        {
            var computers = await Directory.ListComputersAsync(_cts.Token);
            var csv = FleetReport.BuildComputersCsv(computers);

            // The module is imported on the first export and reused on later ones; DisposeAsync
            // releases it.
            _module ??= await JS.InvokeAsync<IJSObjectReference>(
                "import", Navigation.ToAbsoluteUri("_content/VelriNor.WebPortal/js/download.js").ToString());
            // The text is prefixed with a byte order mark so the saved file identifies itself as
            // UTF-8, matching the charset in the MIME type.
            await _module.InvokeVoidAsync("saveText", FleetReport.FileName(DateTimeOffset.UtcNow),
                "\uFEFF" + csv, "text/csv;charset=utf-8");

            // The singular form is used only for exactly one: 1 gives "Exported 1 computer.",
            // while 0 gives "Exported 0 computers."
            _status = computers.Count == 1
                ? "Exported 1 computer."
                : $"Exported {computers.Count} computers.";
            _error = null;
        }
        catch (OperationCanceledException) { return; }
        catch (JSException)
        {
            Toasts.Show("The browser blocked the download. Try again.", ToastKind.Danger);
        }
        catch (Exception ex)
        {
            _error = OpsErrors.Describe(ex, "export the fleet");
        }
        finally
        {
            // This also runs after the cancelled return, so the button is re-enabled on every
            // path.
            _busy = false;
        }
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        if (_module is not null)
        {
            // The circuit may already be gone when the page is disposed, so a disconnect while
            // releasing the module is ignored.
            try { await _module.DisposeAsync(); } catch (JSDisconnectedException) { }
        }
    }
}
