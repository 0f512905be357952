/*
 * Shows an inventory page that loads the computer list on initialization and loads one computer's
 * detail each time the query-string computer id changes, but only once the component runs
 * interactively. The list and the detail load separately, and each keeps its own error text. Both
 * use one cancellation token, which DisposeAsync cancels so pending directory calls stop when the
 * page goes away. A detail reply is applied only if the selected id still matches the one
 * requested, so a late reply for an earlier selection cannot replace a newer one.
 */
using VelriNor.Console.Services;
using VelriNor.WebPortal.Auth;
using VelriNor.WebPortal.Services;
using VelriNor.WebPortal.Services.Fleet;
using Grpc.Core;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace VelriNor.WebPortal.Components.Pages;

/// <summary>
/// The inventory explorer at <c>/inventory</c>: a searchable computer list beside one computer's hardware specifications and
/// installed software.
/// </summary>
[RequirePermission("computers.view")]
[Route("/inventory")]
public partial class Inventory : ComponentBase, IAsyncDisposable
{
    /// <summary>The selected computer's id, from the page URL, so an inventory view links and refreshes in place.</summary>
    [SupplyParameterFromQuery(Name = "computer")]
    public string? Computer { get; set; }

    [Inject]
    private ToastService Toasts { get; set; } = default!;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Inject]
    private IComputerDirectoryClient Directory { get; set; } = default!;

    /// <summary>
    /// Every directory call passes this token; DisposeAsync cancels it and then disposes it.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>The software table stops rendering here; Export CSV still carries every row.</summary>
    private const int MaxSoftwareRows = 500;

    private FleetComputerList? _computers;
    private bool _loadingList;
    private string? _listError;
    private string _query = string.Empty;

    private InventoryModel? _detail;
    private string? _detailError;
    private string _softwareQuery = string.Empty;
    /// <summary>
    /// The id whose detail was last requested; checked after the await to drop replies for a
    /// selection that has since changed, and to skip reloading the same id.
    /// </summary>
    private string? _detailFor;

    private IJSObjectReference? _module;

    protected override async Task OnInitializedAsync()
    {
        // The static prerender makes no directory call; only the interactive pass loads the list.
        if (RendererInfo.IsInteractive)
        {
            await LoadComputersAsync();
        }
    }

    protected override async Task OnParametersSetAsync()
    {
        // Skip the static prerender and a re-render for the computer already loaded.
        if (!RendererInfo.IsInteractive || Computer == _detailFor)
        {
            return;
        }

        // Clearing state before the await keeps the previous computer's detail, error and software
        // filter from showing while the new one loads.
        _detailFor = Computer;
        _detail = null;
        _detailError = null;
        _softwareQuery = string.Empty;

        var id = Computer;
        if (id is null)
        {
            // With no computer selected, the detail stays empty and no request is made.
            return;
        }
        try
        {
            var data = await Directory.GetComputerDetailAsync(id, _cts.Token);
            if (_detailFor == id)
            {
                _detail = new InventoryModel(data);
            }
        }
        catch (OperationCanceledException)
        {
            // The page is gone.
        }
        catch (RpcException ex)
        {
            if (_detailFor == id)
            {
                // InvalidArgument is taken to mean the id no longer exists; every other status
                // gets the shared description.
                _detailError = ex.StatusCode == StatusCode.InvalidArgument
                    ? "That computer no longer exists."
                    : FleetErrors.Describe(ex, "view this computer's inventory");
            }
        }
    }

    private async Task LoadComputersAsync()
    {
        _loadingList = true;
        try
        {
            // The new list is assigned only after it fills, so a failed load keeps the previous
            // list on screen beside the error.
            var list = new FleetComputerList();
            list.Reset(await Directory.ListComputersAsync(_cts.Token));
            _computers = list;
            _listError = null;
        }
        catch (OperationCanceledException)
        {
            // The page is gone.
        }
        catch (RpcException ex)
        {
            _listError = FleetErrors.Describe(ex, "view computers");
        }
        finally
        {
            _loadingList = false;
        }
    }

    /// <summary>
    /// An offline computer shows the time since it was last seen, or a dash if it has never been
    /// seen.
    /// </summary>
    private static string LastSeen(ComputerRow c) => FleetComputerList.IsOnline(c)
        ? "Online now"
        : c.LastSeenAt is { } seen ? Format.Ago(seen, DateTimeOffset.UtcNow) : "—";

    private async Task ExportAsync(InventoryModel detail, IReadOnlyList<InventorySoftware> rows)
    {
        try
        {
            // Imported on the first export and reused after that; DisposeAsync releases it.
            _module ??= await JS.InvokeAsync<IJSObjectReference>(
                "import", "./_content/VelriNor.WebPortal/js/fleet.js");
            await _module.InvokeVoidAsync(
                "download",
                InventoryModel.CsvFileName(detail.Summary.Hostname),
                InventoryModel.BuildSoftwareCsv(rows),
                "text/csv;charset=utf-8");
        }
        catch (JSException)
        {
            Toasts.Show("Couldn't start the download.", ToastKind.Danger);
        }
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        _cts.Dispose();

        if (_module is not null)
        {
            try
            {
                await _module.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
                // The circuit is already gone; there is nothing left to release it from.
            }
        }
    }
}
