/*
 * Shows a small dialog card for a voice call to one computer and leaves the audio and connection
 * work to a browser script module. After the first interactive render it imports the call script,
 * builds a socket address for the computer, and starts the call with a reference back to this
 * component. The script then reports call state through OnCallState and microphone access through
 * OnMic. Those callbacks update the fields the render reads, and a one-second timer refreshes the
 * elapsed time while the call runs. Mute and hang-up go back to the script through the started
 * call object, and disposal stops the timer and releases the script objects.
 */
using VelriNor.WebPortal.Components.Shared;
using VelriNor.WebPortal.Remote;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace VelriNor.WebPortal.Components.Remote;

public class VoiceCall : ComponentBase, IAsyncDisposable
{
    private const string MicPath =
        "M9 5a3 3 0 0 1 3-3a3 3 0 0 1 3 3v5a3 3 0 0 1-3 3a3 3 0 0 1-3-3zM5 10a7 7 0 0 0 14 0M8 21h8m-4-4v4";

    private const string MicOffPath =
        "m3 3l18 18M9 5a3 3 0 0 1 6 0v5a3 3 0 0 1-.13.874m-2 2A3 3 0 0 1 9 10.002v-1M5 10a7 7 0 0 0 10.846 5.85m2-2A7 7 0 0 0 19 10M8 21h8m-4-4v4";

    private const string HangUpPath =
        "m3 21l18-18M5.831 14.161A15.946 15.946 0 0 1 3 6a2 2 0 0 1 2-2h4l2 5l-2.5 1.5c.108.22.223.435.345.645m1.751 2.277c.843.84 1.822 1.544 2.904 2.078l1.5-2.5l5 2v4a2 2 0 0 1-2 2a15.963 15.963 0 0 1-10.344-4.657";

    /// <summary>
    /// Cancelled when the call reaches ended or error, and again on disposal. Its token is what
    /// stops TickAsync.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    private IJSObjectReference? _module;
    /// <summary>
    /// The started call returned by the module's start function. It stays null until then, which
    /// makes CallJsAsync and disposal skip it.
    /// </summary>
    private IJSObjectReference? _call;
    private DotNetObjectReference<VoiceCall>? _self;

    /// <summary>
    /// Holds connecting, oncall, ended or error as reported by the script. Ended and error are
    /// final, because OnCallState ignores every report after them.
    /// </summary>
    private string _state = "connecting";
    /// <summary>
    /// Null until the script reports. The mute button is enabled only for "ok", so null, denied,
    /// none and unsupported all disable it.
    /// </summary>
    private string? _mic;
    private bool _muted;
    private string? _error;
    private DateTimeOffset? _startedAt;
    private DateTimeOffset? _endedAt;

    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>The computer the call goes to.</summary>
    [Parameter] [EditorRequired] public string ComputerId { get; set; } = string.Empty;

    [Parameter] [EditorRequired] public string Hostname { get; set; } = string.Empty;

    /// <summary>Invoked when the user dismisses the card of a finished call.</summary>
    [Parameter] public EventCallback OnClose { get; set; }

    private string StatusText => _state switch
    {
        "oncall" => "On call",
        "ended" => "Call ended",
        "error" => "Call failed",
        _ => "Connecting…",
    };

    /// <summary>
    /// Counts from the first oncall to the end time, or to now while the call runs, so 65 seconds
    /// renders as 01:05. The format shows only the minute and second parts, so 1:02:03 reads 02:03.
    /// </summary>
    private string Elapsed => _startedAt is { } started
        ? ((_endedAt ?? DateTimeOffset.UtcNow) - started).ToString("mm\\:ss")
        : "00:00";

    /// <summary>The inline notice for a refused microphone, or <c>null</c> when the mic is granted (or still asking).</summary>
    internal string? MicNotice => _mic switch
    {
        "denied" => "Microphone blocked — they can't hear you. Allow the microphone for this site to talk.",
        "none" => "No microphone found — you can listen, but they can't hear you.",
        "unsupported" => "This browser can't use a microphone here — listen-only.",
        _ => null,
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "call-card card");
        builder.AddAttribute(2, "role", "dialog");
        builder.AddAttribute(3, "aria-label", "Call with " + Hostname);

        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "call-avatar");
        builder.AddAttribute(6, "aria-hidden", "true");
        // First letter of the host name in upper case, or ? when the name is empty.
        builder.AddContent(7, Hostname.Length > 0 ? char.ToUpperInvariant(Hostname[0]) : '?');
        builder.CloseElement();

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "call-info");
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "call-host");
        builder.AddContent(13, Hostname);
        builder.CloseElement();
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "call-status");
        builder.AddAttribute(17, "aria-live", "polite");
        builder.AddContent(18, StatusText);
        // Elapsed time is appended only once the call has started, giving for example "On call ·
        // 01:05".
        builder.AddContent(19, _state is "oncall" or "ended" ? " · " + Elapsed : null);
        builder.CloseElement();
        builder.CloseElement();

        if (MicNotice is { } notice)
        {
            builder.OpenElement(20, "p");
            builder.AddAttribute(21, "class", "call-notice field-hint");
            builder.AddAttribute(22, "role", "status");
            builder.AddContent(23, notice);
            builder.CloseElement();
        }

        if (_error is not null)
        {
            builder.OpenElement(24, "p");
            builder.AddAttribute(25, "class", "call-notice field-hint");
            builder.AddAttribute(26, "role", "alert");
            builder.AddContent(27, _error);
            builder.CloseElement();
        }

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "call-buttons");
        // A finished or failed call offers only Close, which raises OnClose for the parent. A live
        // or connecting call gets mute and hang-up instead.
        if (_state is "ended" or "error")
        {
            builder.OpenElement(30, "button");
            builder.AddAttribute(31, "type", "button");
            builder.AddAttribute(32, "class", "btn btn-secondary btn-sm");
            builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
            builder.AddContent(34, "Close");
            builder.CloseElement();
        }
        else
        {
            var muteLabel = _muted ? "Unmute" : "Mute";

            builder.OpenElement(35, "button");
            builder.AddAttribute(36, "type", "button");
            builder.AddAttribute(37, "class", "btn btn-secondary btn-icon");
            builder.AddAttribute(38, "aria-pressed", _muted ? "true" : "false");
            builder.AddAttribute(39, "aria-label", muteLabel);
            builder.AddAttribute(40, "title", muteLabel);
            builder.AddAttribute(41, "disabled", _mic != "ok");
            builder.AddAttribute(42, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(ToggleMuteAsync)));
            builder.OpenComponent<Icon>(43);
            builder.AddComponentParameter(44, "Path", _muted ? MicOffPath : MicPath);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(46, "button");
            builder.AddAttribute(47, "type", "button");
            builder.AddAttribute(48, "class", "btn btn-danger btn-icon");
            builder.AddAttribute(49, "aria-label", "Hang up");
            builder.AddAttribute(50, "title", "Hang up");
            builder.AddAttribute(51, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(HangUpAsync)));
            builder.OpenComponent<Icon>(52);
            builder.AddComponentParameter(53, "Path", HangUpPath);
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs once and only when interactive. JS interop is unavailable while prerendering, and a
        // later render must not start a second call.
        if (!firstRender || !RendererInfo.IsInteractive)
        {
            return;
        }

        try
        {
            _module = await JS.InvokeAsync<IJSObjectReference>(
                "import", "./_content/VelriNor.WebPortal/js/call.js");

            // RemoteEndpoints.SocketUrl builds the address the script connects to from the page's
            // base address, the route template and ComputerId.
            var socketUrl = RemoteEndpoints.SocketUrl(Navigation.BaseUri, "/portal/ws/call/{computerId}",
                ComputerId);
            _self = DotNetObjectReference.Create(this);
            _call = await _module.InvokeAsync<IJSObjectReference>(
                "start", socketUrl, "./_content/VelriNor.WebPortal/js/call-worklet.js", _self);
        }
        catch (JSDisconnectedException) { }
    }

    /// <summary>Called from call.js: connecting / oncall / ended / error.</summary>
    [JSInvokable]
    public Task OnCallState(string state, string? message) => InvokeAsync(() =>
    {
        // InvokeAsync runs this on the component's dispatcher, since script callbacks arrive
        // outside it. Once the call is final, later reports are dropped, so a late state from the
        // script cannot bring back an ended or failed call.
        if (_state is "ended" or "error")
        {
            return;
        }

        _state = state;
        // The message is kept only for error and other states clear it. An error that arrives
        // without a message gets the default text.
        _error = state == "error" ? message ?? "The call couldn't be connected." : null;

        // The _startedAt check keeps the first start time, so a repeated oncall does not launch a
        // second ticker.
        if (state == "oncall" && _startedAt is null)
        {
            _startedAt = DateTimeOffset.UtcNow;
            _ = TickAsync();
        }
        else if (state is "ended" or "error")
        {
            _endedAt = DateTimeOffset.UtcNow;
            // Stops TickAsync. The fixed _endedAt keeps the elapsed time frozen from here on.
            _cts.Cancel();
        }

        StateHasChanged();
    });

    /// <summary>Microphone permission outcome from call.js.</summary>
    [JSInvokable]
    public Task OnMic(string state) => InvokeAsync(() =>
    {
        _mic = state;
        StateHasChanged();
    });

    /// <summary>
    /// Started without being awaited. It re-renders once a second so Elapsed advances, and ends
    /// quietly when _cts is cancelled, because WaitForNextTickAsync then throws
    /// OperationCanceledException.
    /// </summary>
    private async Task TickAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            while (await timer.WaitForNextTickAsync(_cts.Token))
            {
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task ToggleMuteAsync()
    {
        // The flag flips before the script call, so the button's icon and label follow the click
        // on the next render.
        _muted = !_muted;
        await CallJsAsync("setMuted", _muted);
    }

    private Task HangUpAsync() => CallJsAsync("hangUp");

    /// <summary>
    /// Does nothing before the call has started and ignores a lost browser connection, so mute and
    /// hang-up throw for neither reason.
    /// </summary>
    private async Task CallJsAsync(string method, params object[] args)
    {
        if (_call is null)
        {
            return;
        }
        try
        {
            await _call.InvokeVoidAsync(method, args);
        }
        catch (JSDisconnectedException) { }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops the ticker before the script objects go away.
        _cts.Cancel();
        try
        {
            if (_call is not null)
            {
                await _call.InvokeVoidAsync("dispose");
                await _call.DisposeAsync();
            }
            if (_module is not null)
            {
                await _module.DisposeAsync();
            }
        }
        catch (JSDisconnectedException) { }
        // Released last and outside the try. The script's reference to this component stays valid
        // while the script disposes, and it is freed even when the browser connection is gone.
        _self?.Dispose();
    }
}
