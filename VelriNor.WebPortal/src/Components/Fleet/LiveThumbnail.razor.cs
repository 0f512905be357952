/*
 * Shows a computer's live screen thumbnail while the card is active, the computer is online and
 * the render is interactive. OnParametersSet starts two loops that share one cancellation token.
 * ReceiveAsync feeds streamed frames into _frame, and PresentAsync reads it once per
 * FrameInterval, stores a data URI in _src and re-renders. Stop, reached from OnParametersSet or
 * Dispose, cancels both loops together.
 */
using System.Threading.Channels;
using VelriNor.Console.Services;
using VelriNor.WebPortal.Components.Shared;
using VelriNor.WebPortal.Services.Fleet;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace VelriNor.WebPortal.Components.Fleet;

public class LiveThumbnail : ComponentBase, IDisposable
{
    /// <summary>
    /// PresentAsync renders at most once per tick. A stream sending ten frames a second therefore
    /// still causes at most one re-render a second.
    /// </summary>
    private static readonly TimeSpan FrameInterval = TimeSpan.FromSeconds(1);

    private const string ScreenIconPath =
        "M3 4a1 1 0 0 1 1-1h16a1 1 0 0 1 1 1v10a1 1 0 0 1-1 1H4a1 1 0 0 1-1-1zM7 20h10M9 16v4m6-4v4";

    [Inject] private IThumbnailClient Thumbnails { get; set; } = default!;

    [Parameter, EditorRequired] public string ComputerId { get; set; } = string.Empty;
    [Parameter] public string Hostname { get; set; } = string.Empty;
    [Parameter] public bool Online { get; set; }
    [Parameter] public bool Active { get; set; }

    /// <summary>
    /// Both loops share this object: ReceiveAsync only offers frames into it and PresentAsync only
    /// takes from it.
    /// </summary>
    private readonly LatestFrame _frame = new();
    /// <summary>
    /// Non-null while the two loops are running, so it also serves as the started flag.
    /// </summary>
    private CancellationTokenSource? _watch;
    private string? _src;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "computers-thumb");
        // The image needs both a frame and Online. A computer that goes offline shows the Offline
        // placeholder even though _src keeps its last frame.
        if (_src is not null && Online)
        {
            builder.OpenElement(2, "img");
            builder.AddAttribute(3, "src", _src);
            builder.AddAttribute(4, "alt", "Screen of " + Hostname);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class", "computers-thumb-placeholder");
            builder.OpenComponent<Icon>(7);
            builder.AddComponentParameter(8, "Path", ScreenIconPath);
            builder.CloseComponent();
            builder.AddMarkupContent(9, " ");
            builder.OpenElement(10, "span");
            builder.AddContent(11, Online ? "Waiting for screen…" : "Offline");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // IsInteractive is false during static prerendering, so no stream is opened there.
        var shouldWatch = Active && Online && RendererInfo.IsInteractive;
        // The null check stops repeated parameter updates from starting a second pair of loops.
        if (shouldWatch && _watch is null)
        {
            _watch = new CancellationTokenSource();
            _ = ReceiveAsync(_watch.Token);
            _ = PresentAsync(_watch.Token);
        }
        else if (!shouldWatch)
        {
            Stop();
        }
    }

    private async Task ReceiveAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var frame in Thumbnails.WatchThumbnailAsync(ComputerId, ct))
            {
                _frame.Offer(frame);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or Grpc.Core.RpcException)
        {
            // Torn down, or the computer stopped broadcasting.
        }
    }

    private async Task PresentAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(FrameInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                // A null result counts as nothing new, so the tick leaves the last image in place.
                var uri = _frame.TakeDataUri();
                if (uri is null)
                {
                    continue;
                }

                _src = uri;
                // InvokeAsync dispatches StateHasChanged onto the component's renderer context.
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void Stop()
    {
        _watch?.Cancel();
        _watch?.Dispose();
        _watch = null;
    }

    public void Dispose() => Stop();
}
