using VelriNor.Console.Services;
using VelriNor.WebPortal.Auth;
using VelriNor.WebPortal.Services.Fleet;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Grpc.Core;

namespace VelriNor.WebPortal.Components.Pages;

/// <summary>
/// One computer — <c>design/fleet/computer-detail.html</c>: a live thumbnail with the actions under
/// it, alongside a hardware summary. Gated on <c>computers.view</c>; OnParametersSet so moving between
/// computers reloads without remounting the page.
/// </summary>
[RequirePermission("computers.view")]
[Route("/computers/{Id}")]
public partial class ComputerDetail : ComponentBase, IDisposable
{
    [Inject] IComputerDirectoryClient Directory { get; set; } = null!;

    [Parameter] public string Id { get; set; } = string.Empty;

    CancellationTokenSource _cts = new();

    InventoryModel? _model;
    ComputerRow? _summary;
    string? _error;
    string? _loadedId;

    protected override async Task OnParametersSetAsync()
    {
        // Skips prerendering so the directory call runs only once the page is interactive. Also
        // skips a re-render for the same computer so it does not reload.
        if (!RendererInfo.IsInteractive || Id == _loadedId)
        {
            return;
        }

        // Cancels the previous load and its live watch before starting on the new computer.
        _cts.Cancel();
        _cts.Dispose();
        _cts = new CancellationTokenSource();

        // Set before the await, so a parameter set that arrives while the load is running does not
        // start a second load.
        _loadedId = Id;
        // Cleared so the previous computer's data is not shown while the new one loads.
        _model = null;
        _summary = null;
        _error = null;
        try
        {
            var detail = await Directory.GetComputerDetailAsync(Id, _cts.Token);
            _model = new InventoryModel(detail);
            _summary = detail.Summary;

            // Live state without a refresh.
            _ = WatchAsync(Id, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            // The page navigated away mid-load (or the circuit is closing) — nothing is shown, so there is
            // nothing to retry. Letting it propagate would surface as an unhandled circuit error.
        }
        catch (RpcException ex)
        {
            // InvalidArgument is taken to mean the id no longer exists.
            _error = ex.StatusCode == StatusCode.InvalidArgument
                ? "That computer no longer exists."
                : FleetErrors.Describe(ex, "view this computer");
        }
    }

    /// <summary>
    /// Runs unawaited until the token is cancelled or the stream fails. Both end it silently, so
    /// the summary just stops updating.
    /// </summary>
    async Task WatchAsync(string id, CancellationToken ct)
    {
        try
        {
            await foreach (var fresh in Directory.WatchEventsAsync(ct))
            {
                // The event stream carries every computer, so only rows for this page's id are
                // applied.
                if (fresh.ComputerId != id)
                {
                    continue;
                }

                _summary = fresh;
                StateHasChanged();
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or RpcException)
        {
        }
    }

    /// <summary>
    /// Cancelling here stops both any pending load and the live watch.
    /// </summary>
    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
    }
}
