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
using StatusCode = Grpc.Core.StatusCode;

namespace VelriNor.WebPortal.Components.Pages;

/// <summary>
/// The Computers page - a live list of every computer running the Agent.
/// </summary>
/// <remarks>
/// <para>
/// Rendered interactively. On connect it takes a <c>ListComputers</c> snapshot and then holds a
/// <c>WatchEvents</c> stream open, patching the list in place. <c>StateChanged</c> and
/// <c>HeartbeatReceived</c> events mutate one row by id; <c>NewComputerDiscovered</c> and
/// <c>ComputerDeleted</c> reshape the list.
/// </para>
/// <para>
/// The watch loop marks the page dirty rather than re-rendering per event, and a timer drains the
/// dirty flag; under a flood of <c>HeartbeatReceived</c> events - one per agent every 30 seconds - this
/// keeps the render rate bounded instead of linear in the event rate.
/// </para>
/// </remarks>
[Route("/computers")]
[RequirePermission("computers.view")]
public class Computers : ComponentBase, IDisposable
{
    /// <summary>How often the dirty flag is drained into a re-render.</summary>
    private static readonly TimeSpan RenderInterval = TimeSpan.FromSeconds(1);

    /// <summary>How long to wait before retrying a watch that failed for a reason other than cancellation.</summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

    private const string RemoteControlPermission = "computers.remote_control";

    private const string SearchIconPath = "M3 10a7 7 0 1 0 14 0a7 7 0 1 0-14 0m18 11l-6-6";

    private readonly CancellationTokenSource _cts = new();
    private readonly FleetComputerList _list = new();

    private bool _onlineOnly;
    private bool _grid;
    private bool _loaded;
    private bool _dirty;
    private string? _error;

    private string _query = string.Empty;

    [Inject]
    private PortalUser User { get; set; } = default!;

    [Inject]
    private IComputerDirectoryClient Directory { get; set; } = default!;

    /// <summary>The computers the filter box and the online toggle leave on screen.</summary>
    private IReadOnlyList<ComputerRow> Visible => _list.Filter(_query, _onlineOnly);

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Computers · VelriNor")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenComponent<PageHeader>(4);
        builder.AddComponentParameter(5, "Title", "Computers");
        builder.AddComponentParameter(6, "Subtitle",
            _loaded ? $"{_list.OnlineCount} online of {_list.TotalCount}" : "Every computer with the Agent installed");
        builder.AddAttribute(7, "Actions", (RenderFragment)BuildViewSwitch);
        builder.CloseComponent();
        builder.AddMarkupContent(31, "\r\n\r\n");

        BuildToolbar(builder);

        if (_error != null)
        {
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "alert alert-danger");
            builder.AddAttribute(57, "role", "alert");
            builder.OpenComponent<Icon>(58);
            builder.AddComponentParameter(59, "Path",
                "M12 9v4m-1.637-9.409L2.257 17.125a1.914 1.914 0 0 0 1.636 2.871h16.214a1.914 1.914 0 0 0 1.636-2.87L13.637 3.59a1.914 1.914 0 0 0-3.274 0M12 16h.01");
            builder.CloseComponent();
            builder.OpenElement(60, "span");
            builder.AddContent(61, _error);
            builder.CloseElement();
            builder.CloseElement();
        }

        IReadOnlyList<ComputerRow> visible = Visible;
        if (!_loaded)
        {
            if (_error == null)
            {
                builder.AddMarkupContent(62,
                    "<section class=\"card\"><div class=\"card-body computers-pad\"><div class=\"skeleton skeleton-rows\" aria-label=\"Loading computers\"></div></div></section>");
            }
        }
        else if (visible.Count == 0)
        {
            BuildEmptyState(builder);
        }
        else if (_grid)
        {
            BuildGrid(builder, visible);
        }
        else
        {
            BuildTable(builder, visible);
        }
    }

    /// <summary>The Table / Grid switch in the page header.</summary>
    private void BuildViewSwitch(RenderTreeBuilder builder)
    {
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "seg");
        builder.AddAttribute(10, "role", "group");
        builder.AddAttribute(11, "aria-label", "View");

        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "type", "button");
        builder.AddAttribute(14, "class", "seg-btn");
        builder.AddAttribute(15, "aria-pressed", !_grid ? "true" : "false");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _grid = false));
        builder.OpenComponent<Icon>(17);
        builder.AddComponentParameter(18, "Path", "M9 6h11M9 12h11M9 18h11M5 6v.01M5 12v.01M5 18v.01");
        builder.CloseComponent();
        builder.AddContent(19, " ");
        builder.AddMarkupContent(20, "<span>Table</span>");
        builder.CloseElement();
        builder.AddMarkupContent(21, "\r\n            ");

        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "type", "button");
        builder.AddAttribute(24, "class", "seg-btn");
        builder.AddAttribute(25, "aria-pressed", _grid ? "true" : "false");
        builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _grid = true));
        builder.OpenComponent<Icon>(27);
        builder.AddComponentParameter(28, "Path", "M4 4h6v6H4zm10 0h6v6h-6zM4 14h6v6H4zm10 0h6v6h-6z");
        builder.CloseComponent();
        builder.AddContent(29, " ");
        builder.AddMarkupContent(30, "<span>Grid</span>");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>The search box and the online-only toggle.</summary>
    private void BuildToolbar(RenderTreeBuilder builder)
    {
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "computers-toolbar");

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "computers-search");
        builder.OpenComponent<Icon>(36);
        builder.AddComponentParameter(37, "Path", SearchIconPath);
        builder.CloseComponent();
        builder.AddMarkupContent(38, "\r\n        ");
        builder.OpenElement(39, "input");
        builder.AddAttribute(40, "class", "input");
        builder.AddAttribute(41, "type", "search");
        builder.AddAttribute(42, "placeholder", "Search hostname, IP or OS");
        builder.AddAttribute(43, "aria-label", "Search computers");
        builder.AddAttribute(44, "value", BindConverter.FormatValue(_query));
        builder.AddAttribute(45, "oninput",
            EventCallback.Factory.CreateBinder(this, value => _query = value ?? string.Empty, _query));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(46, "\r\n    ");

        builder.OpenElement(47, "label");
        builder.AddAttribute(48, "class", "toggle");
        builder.OpenElement(49, "input");
        builder.AddAttribute(50, "type", "checkbox");
        builder.AddAttribute(51, "role", "switch");
        builder.AddAttribute(52, "checked", BindConverter.FormatValue(_onlineOnly));
        builder.AddAttribute(53, "onchange",
            EventCallback.Factory.CreateBinder(this, value => _onlineOnly = value, _onlineOnly));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(54, "\r\n        <span class=\"toggle-track\"></span>\r\n        Online only\r\n    ");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>Shown when no computer is left on screen: either none exist yet, or the filter hides them all.</summary>
    private void BuildEmptyState(RenderTreeBuilder builder)
    {
        builder.OpenElement(63, "section");
        builder.AddAttribute(64, "class", "card");
        if (_list.TotalCount == 0)
        {
            builder.OpenComponent<EmptyState>(65);
            builder.AddComponentParameter(66, "Icon",
                "M3 5a1 1 0 0 1 1-1h16a1 1 0 0 1 1 1v10a1 1 0 0 1-1 1H4a1 1 0 0 1-1-1zm4 15h10m-8-4v4m6-4v4");
            builder.AddComponentParameter(67, "Title", "No computers yet");
            builder.AddComponentParameter(68, "Text", "Install the Agent on a computer and it shows up here.");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<EmptyState>(69);
            builder.AddComponentParameter(70, "Icon", SearchIconPath);
            builder.AddComponentParameter(71, "Title", "No matching computers");
            builder.AddComponentParameter(72, "Text",
                _onlineOnly ? "Try clearing the search or turning off “Online only”." : "Try a different search.");
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    /// <summary>One thumbnail card per computer.</summary>
    private static void BuildGrid(RenderTreeBuilder builder, IReadOnlyList<ComputerRow> visible)
    {
        builder.OpenElement(73, "section");
        builder.AddAttribute(74, "class", "computers-grid");
        builder.AddAttribute(75, "aria-label", "Computers");
        foreach (ComputerRow computer in visible)
        {
            builder.OpenComponent<ThumbnailCard>(76);
            builder.AddComponentParameter(77, "Computer", computer);
            builder.SetKey(computer.ComputerId);
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    /// <summary>One table row per computer, with a Connect link for users who may take remote control.</summary>
    private void BuildTable(RenderTreeBuilder builder, IReadOnlyList<ComputerRow> visible)
    {
        bool canConnect = User.Has(RemoteControlPermission);

        builder.OpenElement(78, "section");
        builder.AddAttribute(79, "class", "card");
        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "table-wrap");
        builder.OpenElement(82, "table");
        builder.AddAttribute(83, "class", "table computers-table");

        builder.OpenElement(84, "thead");
        builder.OpenElement(85, "tr");
        builder.AddMarkupContent(86, "<th scope=\"col\">Hostname</th>\r\n                        ");
        builder.AddMarkupContent(87, "<th scope=\"col\">IP address</th>\r\n                        ");
        builder.AddMarkupContent(88, "<th scope=\"col\" class=\"computers-col-os\">OS</th>\r\n                        ");
        builder.AddMarkupContent(89, "<th scope=\"col\">CPU</th>\r\n                        ");
        builder.AddMarkupContent(90, "<th scope=\"col\">RAM</th>\r\n                        ");
        builder.AddMarkupContent(91, "<th scope=\"col\" class=\"computers-col-seen\">Last seen</th>");
        if (canConnect)
        {
            builder.AddMarkupContent(92, "<th scope=\"col\"><span class=\"sr-only\">Connect</span></th>");
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(93, "\r\n                ");

        builder.OpenElement(94, "tbody");
        foreach (ComputerRow computer in visible)
        {
            builder.OpenElement(95, "tr");
            builder.SetKey(computer.ComputerId);

            builder.OpenElement(96, "td");
            builder.OpenElement(97, "span");
            builder.AddAttribute(98, "class", "computers-host");
            builder.OpenComponent<StatusDot>(99);
            builder.AddComponentParameter(100, "Status", computer.Status);
            builder.CloseComponent();
            builder.AddMarkupContent(101, "\r\n                                    ");
            builder.OpenElement(102, "a");
            builder.AddAttribute(103, "href", "computers/" + Uri.EscapeDataString(computer.ComputerId));
            builder.AddContent(104, computer.Hostname);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(105, "\r\n                            ");

            builder.OpenElement(106, "td");
            builder.AddAttribute(107, "class", "mono");
            builder.AddContent(108, computer.IpAddress);
            builder.CloseElement();
            builder.AddMarkupContent(109, "\r\n                            ");

            builder.OpenElement(110, "td");
            builder.AddAttribute(111, "class", "computers-col-os");
            builder.AddContent(112, FleetComputerList.OsDescription(computer));
            builder.CloseElement();
            builder.AddMarkupContent(113, "\r\n                            ");

            builder.OpenElement(114, "td");
            builder.OpenComponent<UsageBar>(115);
            builder.AddComponentParameter(116, "Percent", computer.CpuPct);
            builder.AddComponentParameter(117, "Label", "CPU");
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(118, "\r\n                            ");

            builder.OpenElement(119, "td");
            builder.OpenComponent<UsageBar>(120);
            builder.AddComponentParameter(121, "Percent", computer.RamPct);
            builder.AddComponentParameter(122, "Label", "Memory");
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(123, "\r\n                            ");

            builder.OpenElement(124, "td");
            builder.AddAttribute(125, "class", "computers-col-seen muted");
            builder.AddContent(126, LastSeen(computer));
            builder.CloseElement();

            if (canConnect)
            {
                builder.OpenElement(127, "td");
                builder.OpenElement(128, "a");
                builder.AddAttribute(129, "class", "btn btn-ghost btn-sm");
                builder.AddAttribute(130, "href", "remote/" + Uri.EscapeDataString(computer.ComputerId));
                builder.AddAttribute(131, "aria-label", "Connect to " + computer.Hostname);
                builder.OpenComponent<Icon>(132);
                builder.AddComponentParameter(133, "Path",
                    "M3 4a1 1 0 0 1 1-1h16a1 1 0 0 1 1 1v10a1 1 0 0 1-1 1H4a1 1 0 0 1-1-1zM7 20h10M9 16v4m6-4v4");
                builder.CloseComponent();
                builder.AddMarkupContent(134, " Connect\r\n                                    ");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <inheritdoc />
    protected override async Task OnInitializedAsync()
    {
        // With nothing in this prerender, the rebuild on reconnect would only throw and leave the page blank.
        if (!RendererInfo.IsInteractive) return;

        await LoadAsync();

        // A denied or failed snapshot has nothing to show a watch against: holding the stream open would
        // only repeat the same PermissionDenied forever, and draining the (always empty) dirty flag would
        // re-render a table that is never going to fill.
        if (_loaded)
        {
            _ = WatchAsync(_cts.Token);
            _ = RenderLoopAsync(_cts.Token);
        }
    }

    /// <summary>Loads the first snapshot, recording a failure to reach the Director as the page's error.</summary>
    private async Task LoadAsync()
    {
        try
        {
            _list.Reset(await Directory.ListComputersAsync(_cts.Token));
            _loaded = true;
            _error = null;
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested)
        {
            // The circuit went away mid-load; nothing is rendering this any more.
        }
        catch (RpcException rpc)
        {
            _error = FleetErrors.Describe(rpc, "view computers");
        }
    }

    /// <summary>
    /// Holds the <c>WatchEvents</c> stream open, patching the list as events arrive. Reconnects after a
    /// disconnect until the circuit is disposed.
    /// </summary>
    private async Task WatchAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await foreach (ComputerRow computer in Directory.WatchEventsAsync(cancellationToken))
                {
                    _list.Apply(computer);
                    _dirty = true;
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (RpcException rpc) when (rpc.StatusCode == StatusCode.PermissionDenied)
            {
                // The user no longer holds computers.view.
                // Retrying would only repeat the same PermissionDenied forever.
                break;
            }
            catch (RpcException)
            {
                // The Director went away mid-stream, or is still restarting. Not the user's concern.
            }

            try
            {
                await Task.Delay(RetryDelay, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>Drains the dirty flag into re-renders until the circuit is disposed.</summary>
    private async Task RenderLoopAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(RenderInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                if (!_dirty) continue;
                _dirty = false;
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (OperationCanceledException)
        {
            // The circuit was disposed.
        }
    }

    /// <summary>"Now" for a computer that is online and heartbeating; otherwise the age of its last heartbeat.</summary>
    private static string LastSeen(ComputerRow computer) =>
        FleetComputerList.IsOnline(computer)
            ? "Now"
            : computer.LastSeenAt is { } seenAt
                ? Format.Ago(seenAt, DateTimeOffset.UtcNow)
                : "Never";

    /// <inheritdoc />
    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
    }
}
