/*
 * Renders the monitoring page as a hand-built render tree and keeps it current from background
 * work. Once interactive, OnInitializedAsync loads the computer list and the alerts in parallel.
 * It then starts WatchAsync to apply streamed computer changes and TickAsync to re-read alerts on
 * a timer. Neither loop renders directly: both write into the shared fields and set _dirty, which
 * TickAsync checks each second before re-rendering through InvokeAsync. Acknowledging an alert
 * updates the held list in place, and Dispose cancels the single token source that the loads, the
 * stream, the timer and acknowledgements use.
 */
using VelriNor.Console.Services;
using VelriNor.WebPortal.Auth;
using VelriNor.WebPortal.Components.Fleet;
using VelriNor.WebPortal.Components.Shared;
using VelriNor.WebPortal.Services;
using VelriNor.WebPortal.Services.Fleet;
using Grpc.Core;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace VelriNor.WebPortal.Components.Pages;

/// <summary>
/// The fleet's live health at a glance: every computer with its CPU and memory
/// usage, and the alert feed. The computer list live-updates over a watch stream,
/// seeded by a one-shot read first; the alerts are re-read on a timer.
/// </summary>
[Route("/monitoring")]
[VelriNor.WebPortal.Auth.RequirePermission("computers.view")]
public class Monitoring : ComponentBase, IDisposable
{
    /// <summary>How often the on-screen seconds refresh. Cheap: it re-renders bindings only, no server round trip.</summary>
    private static readonly TimeSpan RenderInterval = TimeSpan.FromSeconds(1);

    /// <summary>How often the alert list is re-read.</summary>
    private static readonly TimeSpan AlertInterval = TimeSpan.FromSeconds(15);

    /// <summary>How long to wait before reopening a dropped watch stream.</summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

    /// <summary>The most alerts requested per refresh.</summary>
    private const int AlertTake = 200;

    private const string WarningIconPath =
        "M12 9v4m-1.637-9.409L2.257 17.125a1.914 1.914 0 0 0 1.636 2.871h16.214a1.914 1.914 0 0 0 1.636-2.87L13.637 3.59a1.914 1.914 0 0 0-3.274 0M12 16h.01";

    [Inject] private ToastService Toasts { get; set; } = default!;
    [Inject] private PortalUser User { get; set; } = default!;
    [Inject] private IAlertClient AlertClient { get; set; } = default!;
    [Inject] private IComputerDirectoryClient Directory { get; set; } = default!;

    /// <summary>
    /// Shared by the initial loads, the watch loop, the timer loop and acknowledgements; cancelling
    /// it in Dispose is what stops the two fire-and-forget loops.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Stays null until the first directory read succeeds; a failed read leaves it null, which
    /// keeps the header on "Loading…" and means the watch loop is never started.
    /// </summary>
    private FleetComputerList? _computers;
    private IReadOnlyList<AlertItemData>? _alerts;
    private int _criticalCount;
    private string _query = string.Empty;
    /// <summary>
    /// Defaults to true, so the table first shows online computers only.
    /// </summary>
    private bool _onlineOnly = true;
    private bool _showAcknowledged;
    /// <summary>
    /// Set by the watch loop and by each alert poll, and cleared by TickAsync when it re-renders,
    /// so a burst of streamed changes costs one render rather than one per event.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// Alert ids with an acknowledge call in flight; membership disables that row's button and
    /// turns a repeated click into a no-op.
    /// </summary>
    private readonly HashSet<string> _acknowledging = [];
    /// <summary>
    /// Both error fields are null when there is nothing to report; each card shows its message in
    /// place of, or above, its content.
    /// </summary>
    private string? _computerError;
    private string? _alertError;

    /// <summary>True when the operator may clear an alert.</summary>
    private bool CanAcknowledge => User.Has("alerts.manage");

    /// <summary>
    /// Counts unacknowledged alerts across the whole held list, regardless of the Show acknowledged
    /// toggle; the critical figure shown beside it comes from the server together with the list.
    /// </summary>
    private int OpenCount
        => _alerts?.Count(a => !a.Acknowledged) ?? 0;

    /// <summary>
    /// Sequence numbers are fixed per call site so the diff can match frames between renders; the
    /// loops reuse the same numbers for every row and tell rows apart by SetKey.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Monitoring · VelriNor")));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(3);
        builder.AddComponentParameter(4, "Title", "Monitoring");
        builder.AddComponentParameter(5, "Subtitle", "Live CPU and memory per computer, and the alert feed");
        builder.AddAttribute(6, "Actions", (RenderFragment)(actions =>
        {
            actions.OpenElement(7, "span");
            actions.AddAttribute(8, "class", "page-meta");
            actions.AddAttribute(9, "aria-live", "polite");
            // Evaluated on each render, so these counts follow watch events once TickAsync
            // re-renders; after a failed first load it stays on "Loading…".
            actions.AddContent(10, _computers is null
                ? "Loading…"
                : $"{_computers.OnlineCount} online of {_computers.TotalCount}");
            actions.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "monitoring-layout");

        // Live usage
        builder.OpenElement(13, "section");
        builder.AddAttribute(14, "class", "card");
        builder.AddAttribute(15, "aria-labelledby", "monitoring-live-title");

        builder.OpenElement(16, "header");
        builder.AddAttribute(17, "class", "card-header");
        builder.AddMarkupContent(18, "<h2 class=\"card-title\" id=\"monitoring-live-title\">Live usage</h2>");
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "computers-toolbar monitoring-tools");

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "computers-search");
        builder.OpenComponent<Icon>(23);
        builder.AddComponentParameter(24, "Path", "M3 10a7 7 0 1 0 14 0a7 7 0 1 0-14 0m18 11l-6-6");
        builder.CloseComponent();
        builder.OpenElement(25, "input");
        builder.AddAttribute(26, "class", "input");
        builder.AddAttribute(27, "type", "search");
        builder.AddAttribute(28, "placeholder", "Search hostname");
        builder.AddAttribute(29, "aria-label", "Search computers");
        builder.AddAttribute(30, "value", BindConverter.FormatValue(_query));
        // Two-way binding: each keystroke stores the text in _query, and the re-render that
        // follows the event refilters the rows; SetUpdatesAttributeName tells the renderer that
        // the browser itself changes the value attribute.
        builder.AddAttribute(31, "oninput", EventCallback.Factory.CreateBinder(this, new Action<string>(value => _query = value), _query));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(32, "label");
        builder.AddAttribute(33, "class", "toggle");
        builder.OpenElement(34, "input");
        builder.AddAttribute(35, "type", "checkbox");
        builder.AddAttribute(36, "role", "switch");
        builder.AddAttribute(37, "checked", BindConverter.FormatValue(_onlineOnly));
        builder.AddAttribute(38, "onchange", EventCallback.Factory.CreateBinder(this, new Action<bool>(value => _onlineOnly = value), _onlineOnly));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(39, "<span class=\"toggle-track\"></span>\n                    Online only\n                ");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        if (_computerError is not null)
        {
            // The region gives RenderError its own sequence-number space, so its numbers starting
            // at zero cannot clash with this method's numbers.
            builder.OpenRegion(40);
            RenderError(builder, _computerError);
            builder.CloseRegion();
        }
        else if (_computers is null)
        {
            builder.AddMarkupContent(41, "<div class=\"card-body\"><div class=\"skeleton skeleton-rows\" aria-label=\"Loading computers\"></div></div>");
        }
        else
        {
            // Recomputed on each render from the current search text and toggle; the matching
            // rules belong to FleetComputerList.
            var rows = _computers.Filter(_query, _onlineOnly);
            if (rows.Count == 0)
            {
                builder.OpenComponent<EmptyState>(42);
                builder.AddComponentParameter(43, "Icon", "M4 19h16M4 15l4-6l4 2l4-5l4 4");
                // Example: with five computers all offline and Online only on, the title is
                // "Nothing to show" and the text suggests turning the toggle off; with zero
                // computers the title is "No computers yet" and no text is shown.
                builder.AddComponentParameter(44, "Title", _computers.TotalCount == 0 ? "No computers yet" : "Nothing to show");
                builder.AddComponentParameter(45, "Text", _onlineOnly && _computers.TotalCount > 0
                    ? "No online computers match. Turn off “Online only” to see the rest."
                    : null);
                builder.CloseComponent();
            }
            else
            {
                builder.OpenElement(46, "div");
                builder.AddAttribute(47, "class", "table-wrap");
                builder.OpenElement(48, "table");
                builder.AddAttribute(49, "class", "table monitoring-table");
                builder.AddMarkupContent(50, "<thead><tr><th scope=\"col\">Hostname</th><th scope=\"col\">CPU</th><th scope=\"col\">Memory</th><th scope=\"col\" class=\"monitoring-col-seen\">Last seen</th></tr></thead>");
                builder.OpenElement(51, "tbody");
                foreach (var row in rows)
                {
                    builder.OpenElement(52, "tr");
                    // Keying by computer id lets the diff keep each row's elements with its
                    // computer when rows are added, removed or reordered between renders.
                    builder.SetKey(row.ComputerId);

                    builder.OpenElement(53, "td");
                    builder.OpenElement(54, "span");
                    builder.AddAttribute(55, "class", "computers-host");
                    builder.OpenComponent<StatusDot>(56);
                    builder.AddComponentParameter(57, "Status", row.Status);
                    builder.CloseComponent();
                    builder.OpenElement(58, "a");
                    // The id is escaped so any character in it stays inside a single path segment
                    // of the link.
                    builder.AddAttribute(59, "href", "computers/" + Uri.EscapeDataString(row.ComputerId));
                    builder.AddContent(60, row.Hostname);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(61, "td");
                    builder.OpenComponent<UsageBar>(62);
                    builder.AddComponentParameter(63, "Percent", row.CpuPct);
                    builder.AddComponentParameter(64, "Label", "CPU");
                    builder.CloseComponent();
                    builder.CloseElement();

                    builder.OpenElement(65, "td");
                    builder.OpenComponent<UsageBar>(66);
                    builder.AddComponentParameter(67, "Percent", row.RamPct);
                    builder.AddComponentParameter(68, "Label", "Memory");
                    builder.CloseComponent();
                    builder.CloseElement();

                    builder.OpenElement(69, "td");
                    builder.AddAttribute(70, "class", "monitoring-col-seen muted");
                    // The relative text is computed against the clock at render time and changes
                    // only when the page re-renders.
                    builder.AddContent(71, LastSeen(row));
                    builder.CloseElement();

                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        // Alerts
        builder.OpenElement(72, "section");
        builder.AddAttribute(73, "class", "card monitoring-alerts");
        builder.AddAttribute(74, "aria-labelledby", "monitoring-alerts-title");

        builder.OpenElement(75, "header");
        builder.AddAttribute(76, "class", "card-header");
        builder.OpenElement(77, "div");
        builder.AddMarkupContent(78, "<h2 class=\"card-title\" id=\"monitoring-alerts-title\">Alerts</h2>");
        if (_alerts is not null)
        {
            builder.OpenElement(79, "span");
            builder.AddAttribute(80, "class", "card-meta");
            builder.AddContent(81, OpenCount);
            builder.AddMarkupContent(82, " open · ");
            builder.AddContent(83, _criticalCount);
            builder.AddContent(84, " critical");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(85, "label");
        builder.AddAttribute(86, "class", "toggle");
        builder.OpenElement(87, "input");
        builder.AddAttribute(88, "type", "checkbox");
        builder.AddAttribute(89, "role", "switch");
        builder.AddAttribute(90, "checked", BindConverter.FormatValue(_showAcknowledged));
        builder.AddAttribute(91, "onchange", EventCallback.Factory.CreateBinder(this, new Action<bool>(value => _showAcknowledged = value), _showAcknowledged));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(92, "<span class=\"toggle-track\"></span>\n                Show acknowledged\n            ");
        builder.CloseElement();
        builder.CloseElement();

        // This block and the list below are independent: if a later poll fails with a permission
        // error, the message appears above the last list that loaded.
        if (_alertError is not null)
        {
            builder.OpenRegion(93);
            RenderError(builder, _alertError);
            builder.CloseRegion();
        }

        if (_alerts is null)
        {
            // The skeleton appears only while the first read is pending; after a failed first
            // read, the error alone is shown.
            if (_alertError is null)
                builder.AddMarkupContent(94, "<div class=\"card-body\"><div class=\"skeleton skeleton-rows\" aria-label=\"Loading alerts\"></div></div>");
        }
        else
        {
            // The toggle decides which alerts Visible returns; whenever it returns none, the empty
            // state reads "No open alerts", whichever way the toggle is set.
            var visible = MonitoringAlerts.Visible(_alerts, _showAcknowledged);
            if (visible.Count == 0)
            {
                builder.OpenComponent<EmptyState>(95);
                builder.AddComponentParameter(96, "Icon", "M3 12a9 9 0 1 0 18 0a9 9 0 1 0-18 0M9 12l2 2l4-4");
                builder.AddComponentParameter(97, "Title", "No open alerts");
                builder.AddComponentParameter(98, "Text", "Everything the alert rules watch is within limits.");
                builder.CloseComponent();
            }
            else
            {
                builder.OpenElement(99, "ul");
                builder.AddAttribute(100, "class", "card-list");
                foreach (var alert in visible)
                {
                    builder.OpenElement(101, "li");
                    // For an open alert this concatenates null, which leaves just the base classes
                    // followed by a trailing space.
                    builder.AddAttribute(102, "class", "card-row monitoring-alert " + (alert.Acknowledged ? "is-acknowledged" : null));
                    builder.SetKey(alert.AlertId);

                    builder.OpenElement(103, "span");
                    builder.AddAttribute(104, "class", "pill pill-" + Format.SeverityTone(alert.Severity));
                    builder.AddContent(105, alert.Severity);
                    builder.CloseElement();

                    builder.OpenElement(106, "span");
                    builder.AddAttribute(107, "class", "card-row-main");
                    builder.OpenElement(108, "span");
                    builder.AddAttribute(109, "class", "card-row-title");
                    builder.AddAttribute(110, "title", alert.Message);
                    builder.AddContent(111, alert.Message);
                    builder.CloseElement();
                    builder.OpenElement(112, "span");
                    builder.AddAttribute(113, "class", "card-row-sub");
                    builder.OpenElement(114, "span");
                    builder.AddAttribute(115, "class", "mono");
                    builder.AddContent(116, alert.Hostname);
                    builder.CloseElement();
                    builder.AddMarkupContent(117, " · ");
                    builder.AddContent(118, Format.Ago(alert.TriggeredAt, DateTimeOffset.UtcNow));
                    builder.CloseElement();
                    builder.CloseElement();

                    // Acknowledged alerts get a label, and open ones get a button only for
                    // operators allowed to acknowledge; anyone else sees no control on an open
                    // alert.
                    if (alert.Acknowledged)
                    {
                        builder.AddMarkupContent(119, "<span class=\"card-row-meta\">Acknowledged</span>");
                    }
                    else if (CanAcknowledge)
                    {
                        builder.OpenElement(120, "button");
                        builder.AddAttribute(121, "type", "button");
                        builder.AddAttribute(122, "class", "btn btn-secondary btn-sm");
                        // The lambda captures this row's alert, so each button acknowledges its
                        // own item.
                        builder.AddAttribute(123, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AcknowledgeAsync(alert)));
                        // Disabled while this alert's request is in flight; AcknowledgeAsync also
                        // ignores a second call for the same id.
                        builder.AddAttribute(124, "disabled", _acknowledging.Contains(alert.AlertId));
                        builder.AddAttribute(125, "aria-label", "Acknowledge: " + alert.Message);
                        builder.AddMarkupContent(126, "\n                                    Acknowledge\n                                ");
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Draws the error box used by both cards; callers wrap it in a region because its sequence
    /// numbers restart at zero.
    /// </summary>
    private static void RenderError(RenderTreeBuilder builder, string message)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card-body");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "alert alert-danger");
        builder.AddAttribute(4, "role", "alert");
        builder.OpenComponent<Icon>(5);
        builder.AddComponentParameter(6, "Path", WarningIconPath);
        builder.CloseComponent();
        builder.OpenElement(7, "span");
        builder.AddContent(8, message);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Online rows read "Now" whatever their timestamp; other rows show the time since LastSeenAt,
    /// or "Never" when the directory has no timestamp for them.
    /// </summary>
    private static string LastSeen(ComputerRow row)
    {
        if (FleetComputerList.IsOnline(row)) return "Now";
        return row.LastSeenAt is { } seen ? Format.Ago(seen, DateTimeOffset.UtcNow) : "Never";
    }

    protected override async Task OnInitializedAsync()
    {
        // Nothing is loaded during prerender; the interactive render loads and watches.
        if (!RendererInfo.IsInteractive)
            return;

        // Both reads run concurrently and each records its own error, so one failing neither stops
        // the other nor throws here.
        await Task.WhenAll(LoadComputersAsync(), LoadAlertsAsync());
        // The watch starts only once a list is loaded, because WatchAsync applies events to
        // _computers without a null check; the timer starts either way, so alert polling continues
        // even if the computer read failed.
        if (_computers is not null) _ = WatchAsync(_cts.Token);
        _ = TickAsync(_cts.Token);
    }

    private async Task LoadComputersAsync()
    {
        // Cancellation from Dispose is swallowed silently; a gRPC failure becomes the card's error
        // text and leaves _computers null.
        try
        {
            // The list is filled before it is assigned to _computers, so a render never sees a
            // half-reset list.
            var list = new FleetComputerList();
            list.Reset(await Directory.ListComputersAsync(_cts.Token));
            _computers = list;
        }
        catch (OperationCanceledException) { }
        catch (RpcException e) { _computerError = FleetErrors.Describe(e, "view computers"); }
    }

    private async Task LoadAlertsAsync()
    {
        // Worked through the catch below: if the first read times out, an error appears and no
        // list; if a later read times out, the previous list stays and the message clears;
        // PermissionDenied shows the message at any point.
        try
        {
            (_alerts, _criticalCount) = await AlertClient.ListAlertsAsync(AlertTake, _cts.Token);
            // A successful read clears any earlier error, so a poll that recovers removes the
            // message.
            _alertError = null;
        }
        catch (OperationCanceledException) { }
        catch (RpcException e)
        {
            // Keep the last good list on a transient failure rather than blanking
            // it, but a permission change is shown. Otherwise report a first failure.
            _alertError = e.StatusCode == StatusCode.PermissionDenied || _alerts is null
                ? FleetErrors.Describe(e, "view alerts")
                : null;
        }
    }

    private async Task WatchAsync(CancellationToken ct)
    {
        // Each pass opens the stream and reads it until it ends or fails; a stream that ends
        // normally also reaches the delay and is reopened.
        while (!ct.IsCancellationRequested)
        {
            try
            {
#pragma warning disable CA2007
                await foreach (var row in Directory.WatchEventsAsync(ct))
                {
                    // The null-forgiving access relies on OnInitializedAsync starting this loop
                    // only after _computers has been set.
                    _computers!.Apply(row);
                    // No render happens here; the tick loop picks up the flag within one
                    // RenderInterval.
                    _dirty = true;
                }
#pragma warning restore CA2007
            }
            catch (OperationCanceledException) { break; }
            catch (RpcException e) when (e.StatusCode == StatusCode.PermissionDenied) { break; }
            catch (RpcException)
            {
                // The stream dropped (server restarted, network blip); wait and retry.
            }

            // The pause follows every drop or normal end, so a server that keeps failing is
            // retried once per RetryDelay; PermissionDenied and cancellation skip it and end the
            // loop for good.
            try { await Task.Delay(RetryDelay, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Re-renders once a second so "last seen" keeps counting where updates have
    /// stopped, and re-reads the alerts every <see cref="AlertInterval"/>.
    /// </summary>
    private async Task TickAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(RenderInterval);
        // The first re-read of alerts comes one AlertInterval after the loop starts, because the
        // initial read has only just finished.
        var nextAlertPoll = DateTimeOffset.UtcNow + AlertInterval;

        try
        {
            // On cancellation WaitForNextTickAsync throws, and the outer catch absorbs it; it
            // returns false only after the timer is disposed.
            while (await timer.WaitForNextTickAsync(ct))
            {
                if (DateTimeOffset.UtcNow >= nextAlertPoll)
                {
                    // The next poll is scheduled before the read starts, so a slow read uses up
                    // part of the interval instead of extending it: a 3-second read starting at
                    // 15s still leaves the next poll due at about 30s.
                    nextAlertPoll = DateTimeOffset.UtcNow + AlertInterval;
                    // Awaited inline, so no render or further poll happens while a read is in
                    // progress; PeriodicTimer does not replay ticks missed meanwhile one by one.
                    await LoadAlertsAsync();
                    // Marked dirty after every poll, whether or not anything changed, so the
                    // alerts card and its relative times are redrawn at least once per
                    // AlertInterval.
                    _dirty = true;
                }

                // Re-render only when there is something to show: the seconds in
                // "last seen", a state transition, or a new alert.
                if (_dirty)
                {
                    _dirty = false;
                    // InvokeAsync runs StateHasChanged on the component's dispatcher, whichever
                    // thread resumed this loop.
                    await InvokeAsync(StateHasChanged);
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Clears an alert, then reflects it in place rather than waiting on the poll.</summary>
    private async Task AcknowledgeAsync(AlertItemData alert)
    {
        // HashSet.Add returns false for an id already present, so a double click sends only one
        // request.
        if (!_acknowledging.Add(alert.AlertId)) return;

        // The finally removes the id on success, failure or cancellation, which re-enables the
        // button.
        try
        {
            // The local list changes only after the server accepts the call; a failure leaves the
            // alert open and shows a toast.
            await AlertClient.AcknowledgeAsync(alert.AlertId, _cts.Token);
            // The empty fallback covers an acknowledge when no list is held; the event callback's
            // re-render after this task completes shows the change without waiting for the next
            // poll.
            _alerts = MonitoringAlerts.MarkAcknowledged(_alerts ?? [], alert.AlertId);
        }
        catch (OperationCanceledException) { }
        catch (RpcException e) { Toasts.Show(FleetErrors.Describe(e, "acknowledge alerts"), ToastKind.Danger); }
        finally { _acknowledging.Remove(alert.AlertId); }
    }

    public void Dispose()
    {
        // Cancelling first ends the watch and timer loops and any pending load or acknowledge,
        // whose cancellation catches swallow the resulting exceptions; the source is disposed only
        // after that.
        _cts.Cancel();
        _cts.Dispose();
    }
}
