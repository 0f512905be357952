/*
 * Renders one fleet computer as a linked card with a live thumbnail, status, address, OS, and CPU
 * and memory bars. After the first render it imports a JavaScript module and registers the card's
 * article element and a .NET reference with its observe function. The script reports back through
 * SetVisible, and that flag is passed to LiveThumbnail as Active, so the thumbnail streams only
 * while the card was last reported visible. DisposeAsync unregisters the element and releases both
 * references.
 */
using VelriNor.Console.Services;
using VelriNor.WebPortal.Components.Shared;
using VelriNor.WebPortal.Services.Fleet;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace VelriNor.WebPortal.Components.Fleet;

public class ThumbnailCard : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Parameter, EditorRequired] public ComputerRow Computer { get; set; } = default!;

    /// <summary>
    /// Captured from the article during rendering. It is only usable once OnAfterRenderAsync runs,
    /// which is why registration waits until then.
    /// </summary>
    private ElementReference _element;
    private IJSObjectReference? _module;
    private DotNetObjectReference<ThumbnailCard>? _self;
    private bool _visible;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "article");
        builder.AddAttribute(1, "class", "computers-card card");
        builder.AddElementReferenceCapture(2, value => _element = value);

        builder.OpenElement(3, "a");
        builder.AddAttribute(4, "class", "computers-card-link");
        // The id is escaped so that characters such as / or ? stay inside the single path segment.
        builder.AddAttribute(5, "href", "computers/" + Uri.EscapeDataString(Computer.ComputerId));

        builder.OpenComponent<LiveThumbnail>(6);
        builder.AddComponentParameter(7, "ComputerId", Computer.ComputerId);
        builder.AddComponentParameter(8, "Hostname", Computer.Hostname);
        builder.AddComponentParameter(9, "Online", FleetComputerList.IsOnline(Computer));
        // Starts false, so the thumbnail stays idle until the script first reports the card
        // visible.
        builder.AddComponentParameter(10, "Active", _visible);
        builder.CloseComponent();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "computers-card-body");

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "computers-card-title");
        builder.OpenComponent<StatusDot>(15);
        builder.AddComponentParameter(16, "Status", Computer.Status);
        builder.CloseComponent();
        builder.AddMarkupContent(17, " ");
        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "computers-card-host");
        builder.AddContent(20, Computer.Hostname);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "computers-card-meta");
        builder.OpenElement(23, "span");
        builder.AddAttribute(24, "class", "mono");
        builder.AddContent(25, Computer.IpAddress);
        builder.CloseElement();
        builder.OpenElement(26, "span");
        builder.AddContent(27, FleetComputerList.OsDescription(Computer));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "computers-card-bars");
        builder.AddMarkupContent(30, "<span class=\"computers-card-bar-label\">CPU</span>");
        builder.OpenComponent<UsageBar>(31);
        builder.AddComponentParameter(32, "Percent", Computer.CpuPct);
        builder.AddComponentParameter(33, "Label", "CPU");
        builder.AddComponentParameter(34, "Compact", true);
        builder.CloseComponent();
        builder.AddMarkupContent(35, "<span class=\"computers-card-bar-label\">RAM</span>");
        builder.OpenComponent<UsageBar>(36);
        builder.AddComponentParameter(37, "Percent", Computer.RamPct);
        builder.AddComponentParameter(38, "Label", "Memory");
        builder.AddComponentParameter(39, "Compact", true);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Registration happens only once; later renders keep the same element and module.
        if (!firstRender)
        {
            return;
        }

        // If the circuit disconnects during import or observe, the error is ignored and the card
        // never becomes visible.
        try
        {
            _module = await JS.InvokeAsync<IJSObjectReference>(
                "import", "./_content/VelriNor.WebPortal/js/fleet.js");
            // This reference lets the script call SetVisible on this instance. It is kept in a
            // field so DisposeAsync can release it.
            _self = DotNetObjectReference.Create(this);
            await _module.InvokeVoidAsync("observe", _element, _self);
        }
        catch (JSDisconnectedException)
        {
        }
    }

    /// <summary>
    /// Called from the script. InvokeAsync runs the change on the component's dispatcher, where
    /// StateHasChanged must be called.
    /// </summary>
    [JSInvokable]
    public Task SetVisible(bool visible) => InvokeAsync(() =>
    {
        // A repeated report of the same state does not re-render the card.
        if (_visible != visible)
        {
            _visible = visible;
            StateHasChanged();
        }
    });

    public async ValueTask DisposeAsync()
    {
        if (_module is not null)
        {
            try
            {
                // Unobserve runs before the module is disposed, because the call needs the module
                // still alive. A disconnect during teardown is ignored.
                await _module.InvokeVoidAsync("unobserve", _element);
                await _module.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
            }
        }

        // Released after the try, so it is disposed even when the circuit has already
        // disconnected.
        _self?.Dispose();
    }
}
