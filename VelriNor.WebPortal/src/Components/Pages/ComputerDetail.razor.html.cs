/*
 * Renders one computer's page in one of three states, picked from fields that OnParametersSetAsync
 * and WatchAsync maintain: an error alert when _error is set, a loading skeleton until both _model
 * and _summary exist, and the full view otherwise. The full view draws on two sources. _summary is
 * a ComputerRow that WatchAsync replaces on each matching event, and it supplies status, load
 * percentages and last-seen time. _model is built once per Id from the detail call and supplies
 * the fixed hardware text. Each StateHasChanged from WatchAsync re-runs this method, so the status
 * pill, thumbnail flag and usage bars follow the latest event.
 */
using VelriNor.Console.Services;
using VelriNor.WebPortal.Auth;
using VelriNor.WebPortal.Services;
using VelriNor.WebPortal.Services.Fleet;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace VelriNor.WebPortal.Components.Pages;

public partial class ComputerDetail : global::Microsoft.AspNetCore.Components.ComponentBase
{
    #pragma warning disable 1998
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            // Until a summary arrives, including on error, the tab reads "Computer · VelriNor";
            // after that it follows the live hostname.
            __builder2.AddContent(2, _summary?.Hostname ?? "Computer");
            __builder2.AddMarkupContent(3, " · VelriNor");
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(4, "\n\n");
        // The back link sits outside the state branches, so it also shows while loading and on
        // error.
        __builder.OpenElement(5, "a");
        __builder.AddAttribute(6, "class", "btn btn-ghost btn-sm computers-back");
        __builder.AddAttribute(7, "href", "computers");
        __builder.OpenComponent<VelriNor.WebPortal.Components.Shared.Icon>(8);
        __builder.AddComponentParameter(9, "Path", "M5 12h14M5 12l6 6m-6-6l6-6");
        __builder.CloseComponent();
        __builder.AddContent(10, " Computers");
        __builder.CloseElement();
 // Error takes precedence over both other states. OnParametersSetAsync clears _error, _model and
 // _summary before each new load, so a failure for one Id does not carry over to the next.
 if (_error is not null) {
        __builder.OpenComponent<VelriNor.WebPortal.Components.Shared.PageHeader>(11);
        __builder.AddComponentParameter(12, "Title", "Computer");
        __builder.CloseComponent();
        __builder.AddMarkupContent(13, "\n    ");
        __builder.OpenElement(14, "div");
        __builder.AddAttribute(15, "class", "alert alert-danger");
        __builder.AddAttribute(16, "role", "alert");
        __builder.OpenComponent<VelriNor.WebPortal.Components.Shared.Icon>(17);
        __builder.AddComponentParameter(18, "Path", "M12 9v4m-1.637-9.409L2.257 17.125a1.914 1.914 0 0 0 1.636 2.871h16.214a1.914 1.914 0 0 0 1.636-2.87L13.637 3.59a1.914 1.914 0 0 0-3.274 0M12 16h.01");
        __builder.CloseComponent();
        __builder.OpenElement(19, "span");
        __builder.AddContent(20, _error);
        __builder.CloseElement();
        __builder.CloseElement();
 } else if (_model is null || _summary is not { } summary) {
        __builder.OpenComponent<VelriNor.WebPortal.Components.Shared.PageHeader>(21);
        __builder.AddComponentParameter(22, "Title", "Computer");
        __builder.AddComponentParameter(23, "Subtitle", "Loading…");
        __builder.CloseComponent();
        __builder.AddMarkupContent(24, "\n    ");
        // Two placeholder cards match the two-column layout; only the first carries the Loading
        // label for assistive technology.
        __builder.AddMarkupContent(25, "<div class=\"grid-2\"><section class=\"card\"><div class=\"card-body computers-pad\"><div class=\"skeleton skeleton-rows\" aria-label=\"Loading\"></div></div></section>\n        <section class=\"card\"><div class=\"card-body computers-pad\"><div class=\"skeleton skeleton-rows\"></div></div></section></div>");
 } else {
        __builder.OpenComponent<VelriNor.WebPortal.Components.Shared.PageHeader>(26);
        __builder.AddComponentParameter(27, "Title", summary.Hostname);
        __builder.AddComponentParameter(28, "Subtitle", FleetComputerList.OsDescription(summary));
        __builder.AddAttribute(29, "Actions", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.OpenElement(30, "span");
            // The pill class follows IsOnline, not the status text: an online computer gets "pill
            // pill-success" and an offline one "pill pill-neutral". The raw Status string is shown
            // beside the dot in both cases.
            __builder2.AddAttribute(31, "class", "pill pill-" + (FleetComputerList.IsOnline(summary) ? "success" : "neutral"));
            __builder2.OpenComponent<VelriNor.WebPortal.Components.Shared.StatusDot>(32);
            __builder2.AddComponentParameter(33, "Status", summary.Status);
            __builder2.CloseComponent();
            __builder2.AddContent(34, " ");
            __builder2.AddContent(35, summary.Status);
            __builder2.CloseElement();
            __builder2.AddMarkupContent(36, "\n            ");
            __builder2.OpenElement(37, "a");
            __builder2.AddAttribute(38, "class", "btn btn-secondary btn-sm");
            // EscapeDataString stops reserved characters in the id from breaking the query string;
            // an id of "a b/c" is sent as "a%20b%2Fc".
            __builder2.AddAttribute(39, "href", "inventory?computer=" + System.Uri.EscapeDataString(summary.ComputerId));
            __builder2.OpenComponent<VelriNor.WebPortal.Components.Shared.Icon>(40);
            __builder2.AddComponentParameter(41, "Path", "m12 3l8 4.5v9L12 21l-8-4.5v-9zm0 9l8-4.5M12 12v9m0-9L4 7.5m12-2.25l-8 4.5");
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(42, " Full inventory\n            ");
            __builder2.CloseElement();
        }
        ));
        __builder.CloseComponent();
        __builder.OpenElement(43, "div");
        __builder.AddAttribute(44, "class", "computers-detail");
        __builder.OpenElement(45, "section");
        __builder.AddAttribute(46, "class", "card computers-detail-screen");
        __builder.AddAttribute(47, "aria-label", "Live screen");
        // Online is recomputed from the latest summary on each render, so a status change from the
        // watch stream reaches the thumbnail; Active is always true on this page.
        __builder.OpenComponent<VelriNor.WebPortal.Components.Fleet.LiveThumbnail>(48);
        __builder.AddComponentParameter(49, "ComputerId", summary.ComputerId);
        __builder.AddComponentParameter(50, "Hostname", summary.Hostname);
        __builder.AddComponentParameter(51, "Online", FleetComputerList.IsOnline(summary));
        __builder.AddComponentParameter(52, "Active", true);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(53, "\n\n        ");
        // ComputerActions receives whichever ComputerRow was stored last: the loaded summary at
        // first, then each matching watch event.
        __builder.OpenComponent<VelriNor.WebPortal.Components.Fleet.ComputerActions>(54);
        __builder.AddComponentParameter(55, "Computer", summary);
        __builder.CloseComponent();
        __builder.AddMarkupContent(56, "\n\n        ");
        __builder.OpenElement(57, "section");
        __builder.AddAttribute(58, "class", "card");
        __builder.AddAttribute(59, "aria-labelledby", "computers-hw-title");
        __builder.OpenElement(60, "header");
        __builder.AddAttribute(61, "class", "card-header");
        __builder.AddMarkupContent(62, "<h2 class=\"card-title\" id=\"computers-hw-title\">Hardware summary</h2>\n                ");
        __builder.OpenElement(63, "span");
        __builder.AddAttribute(64, "class", "card-meta");
        // There are three cases. Online gives "Online now". Offline with a LastSeenAt gives "Last
        // seen " plus Format.Ago against the current UTC time. Offline with no LastSeenAt gives
        // "Never seen". The current time is read only at render, so the relative text changes only
        // when something re-renders the page.
        __builder.AddContent(65, FleetComputerList.IsOnline(summary) ? "Online now" : summary.LastSeenAt is { } seen ? "Last seen " + Format.Ago(seen, DateTimeOffset.UtcNow) : "Never seen");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(66, "\n            ");
        __builder.OpenElement(67, "dl");
        __builder.AddAttribute(68, "class", "computers-facts");
        __builder.OpenElement(69, "div");
        __builder.AddMarkupContent(70, "<dt>CPU</dt>");
        __builder.OpenElement(71, "dd");
        __builder.AddContent(72, _model.CpuModel);
        __builder.AddContent(73, " ");
        __builder.OpenElement(74, "span");
        __builder.AddAttribute(75, "class", "muted");
        // When CpuCores equals "—" the span gets null content and renders empty; any other value
        // shows as "· " followed by that value.
        __builder.AddContent(76, _model.CpuCores == "—" ? null : $"· {_model.CpuCores}");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(77, "\n                ");
        __builder.OpenElement(78, "div");
        __builder.AddMarkupContent(79, "<dt>CPU load</dt>");
        __builder.OpenElement(80, "dd");
        __builder.OpenComponent<VelriNor.WebPortal.Components.Fleet.UsageBar>(81);
        // The load and memory bars read from _summary, not _model, so they move with watch events
        // while the text facts around them stay as first loaded for this Id.
        __builder.AddComponentParameter(82, "Percent", summary.CpuPct);
        __builder.AddComponentParameter(83, "Label", "CPU");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(84, "\n                ");
        __builder.OpenElement(85, "div");
        __builder.AddMarkupContent(86, "<dt>Memory</dt>");
        __builder.OpenElement(87, "dd");
        __builder.AddContent(88, _model.RamTotal);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(89, "\n                ");
        __builder.OpenElement(90, "div");
        __builder.AddMarkupContent(91, "<dt>Memory used</dt>");
        __builder.OpenElement(92, "dd");
        __builder.OpenComponent<VelriNor.WebPortal.Components.Fleet.UsageBar>(93);
        __builder.AddComponentParameter(94, "Percent", summary.RamPct);
        __builder.AddComponentParameter(95, "Label", "Memory");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(96, "\n                ");
        __builder.OpenElement(97, "div");
        __builder.AddMarkupContent(98, "<dt>Storage</dt>");
        __builder.OpenElement(99, "dd");
        __builder.AddContent(100, _model.StorageTotal);
        __builder.AddContent(101, " ");
        __builder.OpenElement(102, "span");
        __builder.AddAttribute(103, "class", "muted");
        // Unlike the cores suffix, the "· " before StorageFree is always written, so it appears
        // whatever value StorageFree holds.
        __builder.AddMarkupContent(104, "· ");
        __builder.AddContent(105, _model.StorageFree);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(106, "\n                ");
        __builder.OpenElement(107, "div");
        __builder.AddMarkupContent(108, "<dt>GPU</dt>");
        __builder.OpenElement(109, "dd");
        __builder.AddContent(110, _model.Gpu);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(111, "\n                ");
        __builder.OpenElement(112, "div");
        __builder.AddMarkupContent(113, "<dt>IP address</dt>");
        __builder.OpenElement(114, "dd");
        __builder.AddAttribute(115, "class", "mono");
        __builder.AddContent(116, _model.IpAddress);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(117, "\n                ");
        __builder.OpenElement(118, "div");
        __builder.AddMarkupContent(119, "<dt>Agent</dt>");
        __builder.OpenElement(120, "dd");
        __builder.AddAttribute(121, "class", "mono");
        __builder.AddContent(122, _model.AgentVersion);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(123, "\n                ");
        __builder.OpenElement(124, "div");
        __builder.AddMarkupContent(125, "<dt>Software</dt>");
        __builder.OpenElement(126, "dd");
        // The size of the Software list is printed as a number, so an empty list reads "0
        // installed applications".
        __builder.AddContent(127, _model.Software.Count);
        __builder.AddContent(128, " installed applications");
        __builder.CloseElement();
        __builder.CloseElement();
        // These closes end the dl, the hardware card and the computers-detail wrapper, in that
        // order.
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
 }
    }
    #pragma warning restore 1998
}
