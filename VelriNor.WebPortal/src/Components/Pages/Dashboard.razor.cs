/*
 * Renders the fleet dashboard page: a header with the last-update time and a refresh button, an
 * optional error banner, four KPI tiles, a CPU and memory trend chart, and a short list of
 * unacknowledged alerts. LoadAsync runs the summary, trend and alert queries in parallel and
 * stores the results in fields, and BuildRenderTree only reads those fields, showing skeletons or
 * empty values while they are still null. Once the page is interactive, OnInitializedAsync loads
 * once and then starts a 15-second timer loop that reloads and asks for a re-render. A single
 * CancellationTokenSource ties the queries and the loop to the component's lifetime and is
 * cancelled in Dispose, while the _loading flag keeps manual and timed refreshes from overlapping.
 */
using VelriNor.Console.Services;
using VelriNor.WebPortal.Components.Shared;
using VelriNor.WebPortal.Services;
using Grpc.Core;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using StatusCode = Grpc.Core.StatusCode;

namespace VelriNor.WebPortal.Components.Pages
{
    /// <summary>
    /// Serves the site root, so this component is the landing page.
    /// </summary>
    [Route("/")]
    public class Dashboard : ComponentBase, IDisposable
    {
        /// <summary>
        /// Both clients are filled in by dependency injection before any lifecycle method runs,
        /// which is why default! is enough to silence the null warning.
        /// </summary>
        [Inject] private IDashboardClient DashboardClient { get; set; } = default!;
        [Inject] private IAlertClient AlertClient { get; set; } = default!;

        /// <summary>Alerts fetched for the dashboard (enough for KPI count + recent list).</summary>
        private const int AlertTake = 50;

        /// <summary>Recent unacknowledged alerts shown in the panel.</summary>
        private const int RecentAlertCount = 8;

        /// <summary>
        /// Path strings handed to the Icon component, either directly or through the Icon parameter
        /// of KpiTile and EmptyState.
        /// </summary>
        private const string RefreshIconPath = "M20 11a8.1 8.1 0 0 0-15.5-2M4 5v4h4M4 13a8.1 8.1 0 0 0 15.5 2M20 19v-4h-4";
        private const string WarningIconPath = "M12 9v4m-1.637-9.409L2.257 17.125a1.914 1.914 0 0 0 1.636 2.871h16.214a1.914 1.914 0 0 0 1.636-2.87L13.637 3.59a1.914 1.914 0 0 0-3.274 0M12 16h.01";
        private const string CheckCircleIconPath = "M3 12a9 9 0 1 0 18 0a9 9 0 1 0-18 0M9 12l2 2l4-4";
        private const string OfflineIconPath = "M12 18h.01m-2.838-2.828a4 4 0 0 1 5.656 0m-8.485-2.829a7.96 7.96 0 0 1 3.864-2.14m4.163.155a8 8 0 0 1 3.287 2M3.515 9.515A12 12 0 0 1 7.059 7.06m3.101-.92a12 12 0 0 1 10.325 3.374M3 3l18 18";
        private const string SessionIconPath = "M6 7a4 4 0 0 1 4-4h4a4 4 0 0 1 4 4v10a4 4 0 0 1-4 4h-4a4 4 0 0 1-4-4zm6 0v4";

        /// <summary>
        /// Period of the PeriodicTimer in AutoRefreshAsync; a load that runs longer than this does
        /// not queue extra reloads, because the timer coalesces missed ticks into one.
        /// </summary>
        private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(15);

        /// <summary>
        /// One token for the component's whole lifetime, passed to every query and to the refresh
        /// loop; it is cancelled only in Dispose, which lets LoadAsync tell navigation apart from
        /// other cancellations.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();
        /// <summary>
        /// These data fields stay null until the first successful load. A failed load leaves them
        /// as they were, so stale data stays on screen under the error banner.
        /// </summary>
        private DashboardSummaryData? _summary;
        private IReadOnlyList<FleetTrendPointData>? _trend;
        private IReadOnlyList<AlertItemData>? _alerts;
        /// <summary>
        /// Second element of the tuple from ListAlertsAsync; it drives the tone and hint of the
        /// Open alerts tile.
        /// </summary>
        private int _criticalCount;
        /// <summary>
        /// Set only on a successful load, so the header reports the age of the last good data, not
        /// of the last attempt.
        /// </summary>
        private DateTimeOffset? _updatedAt;
        private string? _error;
        /// <summary>
        /// Reentrancy guard for LoadAsync; it also disables the refresh button while a load is
        /// running.
        /// </summary>
        private bool _loading;

        /// <summary>
        /// Static and shared by every instance; each series pairs a label and a second string for
        /// LineChart with a selector that reads a percentage from each trend point.
        /// </summary>
        private static readonly IReadOnlyList<LineChart.ChartSeries> TrendSeries =
        [
            new LineChart.ChartSeries("CPU", "chart-1", p => p.AvgCpuPct),
            new LineChart.ChartSeries("Memory", "chart-2", p => p.AvgRamPct),
        ];

        /// <summary>
        /// Hand-built render tree: each sequence number must stay fixed per call site so the diff
        /// can match frames between renders. Numbers 8 to 20 are used in BuildHeaderActions, so
        /// this method goes from 7 to 21.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Dashboard · VelriNor")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\n\n");

            builder.OpenComponent<PageHeader>(4);
            builder.AddComponentParameter(5, "Title", "Dashboard");
            builder.AddComponentParameter(6, "Subtitle", "Fleet health at a glance");
            // Actions is passed as a delegate, so the update time and button state are read from
            // the fields each time PageHeader renders the fragment.
            builder.AddAttribute(7, "Actions", (RenderFragment)BuildHeaderActions);
            builder.CloseComponent();

            // The banner sits above the tiles and replaces none of them, so data from the last
            // good load stays visible.
            if (_error != null)
            {
                builder.OpenElement(21, "div");
                builder.AddAttribute(22, "class", "alert alert-danger");
                builder.AddAttribute(23, "role", "alert");
                builder.OpenComponent<Icon>(24);
                builder.AddComponentParameter(25, "Path", WarningIconPath);
                builder.CloseComponent();
                builder.AddMarkupContent(26, "\n        ");
                builder.OpenElement(27, "span");
                builder.AddContent(28, _error);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(29, "section");
            builder.AddAttribute(30, "class", "kpi-grid");
            builder.AddAttribute(31, "aria-label", "Fleet summary");

            builder.OpenComponent<KpiTile>(32);
            builder.AddComponentParameter(33, "Label", "Online");
            builder.AddComponentParameter(34, "Tone", "success");
            builder.AddComponentParameter(35, "Icon", CheckCircleIconPath);
            // Value and Hint are null before the first summary arrives.
            builder.AddComponentParameter(36, "Value", _summary?.OnlineCount.ToString());
            builder.AddComponentParameter(37, "Hint", _summary != null ? $"of {_summary.TotalCount} computers" : null);
            builder.CloseComponent();
            builder.AddMarkupContent(38, "\n    ");

            builder.OpenComponent<KpiTile>(39);
            builder.AddComponentParameter(40, "Label", "Offline");
            builder.AddComponentParameter(41, "Tone", "neutral");
            builder.AddComponentParameter(42, "Icon", OfflineIconPath);
            builder.AddComponentParameter(43, "Value", _summary?.OfflineCount.ToString());
            builder.CloseComponent();
            builder.AddMarkupContent(44, "\n    ");

            builder.OpenComponent<KpiTile>(45);
            builder.AddComponentParameter(46, "Label", "Open alerts");
            // Any critical alert turns the tile to danger, for example 3 open alerts with 1
            // critical gives danger, and 3 with 0 critical gives warning.
            builder.AddComponentParameter(47, "Tone", _criticalCount > 0 ? "danger" : "warning");
            builder.AddComponentParameter(48, "Icon", WarningIconPath);
            // Only AlertTake alerts are requested, so a full result may hide more: 50 alerts shows
            // "50+", while 7 shows "7".
            builder.AddComponentParameter(49, "Value",
                _alerts == null ? null : _alerts.Count >= AlertTake ? $"{AlertTake}+" : _alerts.Count.ToString());
            builder.AddComponentParameter(50, "Hint", _alerts == null ? null : $"{_criticalCount} critical");
            builder.CloseComponent();
            builder.AddMarkupContent(51, "\n    ");

            builder.OpenComponent<KpiTile>(52);
            builder.AddComponentParameter(53, "Label", "Active sessions");
            builder.AddComponentParameter(54, "Tone", "info");
            builder.AddComponentParameter(55, "Icon", SessionIconPath);
            builder.AddComponentParameter(56, "Value", _summary?.ActiveSessions.ToString());
            builder.CloseComponent();

            builder.CloseElement();
            builder.AddMarkupContent(57, "\n\n");

            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "grid-2");

            builder.OpenElement(60, "section");
            builder.AddAttribute(61, "class", "card");
            builder.AddAttribute(62, "aria-labelledby", "trend-title");
            builder.AddMarkupContent(63, "<header class=\"card-header\"><h2 class=\"card-title\" id=\"trend-title\">Fleet trend</h2>\n            <span class=\"card-meta\">Average CPU and memory across online computers</span></header>\n        ");
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "card-body");
            // The chart shows a skeleton only until the first successful load; later failures keep
            // the last trend, because _trend is never reset.
            if (_trend == null)
            {
                builder.AddMarkupContent(66, "<div class=\"skeleton skeleton-chart\" aria-label=\"Loading trend\"></div>");
            }
            else
            {
                builder.OpenComponent<LineChart>(67);
                builder.AddComponentParameter(68, "Points", _trend);
                builder.AddComponentParameter(69, "Series", TrendSeries);
                builder.AddComponentParameter(70, "Title", "Fleet trend");
                builder.CloseComponent();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(71, "\n\n    ");

            builder.OpenElement(72, "section");
            builder.AddAttribute(73, "class", "card");
            builder.AddAttribute(74, "aria-labelledby", "alerts-title");
            builder.AddMarkupContent(75, "<header class=\"card-header\"><h2 class=\"card-title\" id=\"alerts-title\">Unacknowledged alerts</h2>\n            <a class=\"btn btn-ghost btn-sm\" href=\"monitoring\">View all</a></header>");
            // Three states: null means not loaded yet, empty means nothing is open, and anything
            // else shows the first RecentAlertCount alerts in the order they were returned.
            if (_alerts == null)
            {
                builder.AddMarkupContent(76, "<div class=\"card-body\"><div class=\"skeleton skeleton-rows\" aria-label=\"Loading alerts\"></div></div>");
            }
            else if (_alerts.Count == 0)
            {
                builder.OpenComponent<EmptyState>(77);
                builder.AddComponentParameter(78, "Icon", CheckCircleIconPath);
                builder.AddComponentParameter(79, "Title", "No open alerts");
                builder.AddComponentParameter(80, "Text", "Everything the alert rules watch is within limits.");
                builder.CloseComponent();
            }
            else
            {
                builder.OpenElement(81, "ul");
                builder.AddAttribute(82, "class", "card-list");
                foreach (var alert in _alerts.Take(RecentAlertCount))
                {
                    builder.OpenElement(83, "li");
                    builder.AddAttribute(84, "class", "card-row");
                    // Keying rows by AlertId lets the diff keep each row matched to its alert when
                    // a refresh adds or removes alerts above it.
                    builder.SetKey(alert.AlertId);

                    builder.OpenElement(85, "span");
                    builder.AddAttribute(86, "class", "pill pill-" + Format.SeverityTone(alert.Severity));
                    builder.AddContent(87, alert.Severity);
                    builder.CloseElement();
                    builder.AddMarkupContent(88, "\n                        ");

                    builder.OpenElement(89, "span");
                    builder.AddAttribute(90, "class", "card-row-main");
                    builder.OpenElement(91, "span");
                    builder.AddAttribute(92, "class", "card-row-title");
                    builder.AddContent(93, alert.Message);
                    builder.CloseElement();
                    builder.AddMarkupContent(94, "\n                            ");
                    builder.OpenElement(95, "span");
                    builder.AddAttribute(96, "class", "card-row-sub mono");
                    builder.AddContent(97, alert.Hostname);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(98, "\n                        ");

                    builder.OpenElement(99, "span");
                    builder.AddAttribute(100, "class", "card-row-meta");
                    // The relative time is computed at render time, so it only moves forward when
                    // the page re-renders, which the refresh loop does every 15 seconds.
                    builder.AddContent(101, Format.Ago(alert.TriggeredAt, DateTimeOffset.UtcNow));
                    builder.CloseElement();

                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Builds the header's action area, the freshness text and the refresh button, as a
        /// fragment with its own builder.
        /// </summary>
        private void BuildHeaderActions(RenderTreeBuilder builder)
        {
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "page-meta");
            builder.AddAttribute(10, "aria-live", "polite");
            // Shows "Loading…" until the first successful load sets _updatedAt.
            builder.AddContent(11, _updatedAt is { } updated
                ? "Updated " + Format.Ago(updated, DateTimeOffset.UtcNow)
                : "Loading…");
            builder.CloseElement();
            builder.AddMarkupContent(12, "\n        ");
            builder.OpenElement(13, "button");
            builder.AddAttribute(14, "type", "button");
            builder.AddAttribute(15, "class", "btn btn-secondary btn-sm");
            // An EventCallback bound to this component makes Blazor re-render it after
            // RefreshAsync finishes, so no explicit StateHasChanged is needed here.
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
            builder.AddAttribute(17, "disabled", _loading);
            builder.OpenComponent<Icon>(18);
            builder.AddComponentParameter(19, "Path", RefreshIconPath);
            builder.CloseComponent();
            builder.AddMarkupContent(20, " Refresh\n        ");
            builder.CloseElement();
        }

        /// <summary>
        /// During prerendering RendererInfo.IsInteractive is false, so no queries run and the page
        /// renders its loading state.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // Skip the static prerender pass (no server state to show yet); start
            // work and the refresh loop only once the page is live in the browser.
            if (!RendererInfo.IsInteractive)
            {
                return;
            }

            // Awaiting the first load means ComponentBase renders again with data as soon as this
            // method completes.
            await LoadAsync();
            // Started without awaiting so initialization can finish; the loop ends when Dispose
            // cancels the token.
            _ = AutoRefreshAsync(_cts.Token);
        }

        /// <summary>
        /// Adapts LoadAsync to the button's callback, so manual refreshes pass through the same
        /// _loading guard.
        /// </summary>
        private Task RefreshAsync() => LoadAsync();

        private async Task LoadAsync()
        {
            // A call that arrives while a load is running returns at once without waiting, so a
            // click during a timed refresh does nothing.
            if (_loading) return;
            _loading = true;
            try
            {
                var ct = _cts.Token;
                // Fan the independent dashboard queries out in parallel so a slow
                // one can't stall the page.
                var summary = DashboardClient.GetSummaryAsync(ct);
                var trend = DashboardClient.GetFleetTrendAsync(ct);
                var alerts = AlertClient.ListAlertsAsync(AlertTake, ct, unacknowledgedOnly: true);
                // If any query fails, the await throws and none of the fields below change, so
                // updates are all or nothing. The Result reads after it are already complete and
                // do not block.
                await Task.WhenAll(summary, trend, alerts);
                _summary = summary.Result;
                _trend = trend.Result;
                (_alerts, _criticalCount) = alerts.Result;
                _updatedAt = DateTimeOffset.UtcNow;
                _error = null;
            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested)
            {
                // Navigated away — nothing to show.
            }
            catch (RpcException ex) when (ex.StatusCode == StatusCode.PermissionDenied)
            {
                // Permission errors get a fixed message with no server detail.
                _error = "You don't have permission to view the fleet summary.";
            }
            catch (RpcException ex) when (ex.StatusCode is StatusCode.Unavailable or StatusCode.DeadlineExceeded)
            {
                // The next timer tick retries automatically, which is what "Retrying…" refers to.
                _error = "The Server is not responding. Retrying…";
            }
            catch (RpcException ex)
            {
                // Any other RPC status shows the server's detail text in the message.
                _error = $"Couldn't load the dashboard ({ex.Status.Detail}).";
            }
            finally
            {
                // Cleared even when an exception escapes, so later refreshes are never locked out.
                _loading = false;
            }
        }

        private async Task AutoRefreshAsync(CancellationToken ct)
        {
            // The using ends the timer once the loop exits.
            using var timer = new PeriodicTimer(RefreshInterval);
            try
            {
                // WaitForNextTickAsync throws OperationCanceledException once the token is
                // cancelled, which is how Dispose ends this loop.
                while (await timer.WaitForNextTickAsync(ct))
                {
                    await LoadAsync();
                    // The timer continuation is not a Blazor event, so the renderer is not told
                    // about the new data; InvokeAsync runs StateHasChanged on the component's
                    // dispatcher.
                    await InvokeAsync(StateHasChanged);
                }
            }
            catch (OperationCanceledException)
            {
                // Navigated away — stop quietly.
            }
        }

        public void Dispose()
        {
            // Cancel must come before Dispose, because cancelling a disposed source throws
            // ObjectDisposedException; cancelling wakes the timer wait and any running queries.
            _cts.Cancel();
            _cts.Dispose();
        }
    }
}
