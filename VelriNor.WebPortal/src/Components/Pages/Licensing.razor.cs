/*
 * Renders the licensing page as a hand-built render tree and runs the license workflow behind it.
 * Initialization first shows the status cached in the shared license monitor. Once the component
 * is interactive, it fetches fresh status, pushes it back into the monitor, then loads the history
 * (only for users with the manage permission) and the plan catalogue. Users who may manage
 * licensing get a form that takes a pasted key, or a .dvmlic file read into the same text box.
 * Submitting sends the trimmed text to the license client, updates both page and monitor, and
 * reloads the history. One cancellation source is shared by every call that takes a token, and
 * disposal cancels it.
 */
using VelriNor.Console.Services;
using VelriNor.Shared.Licensing;
using VelriNor.WebPortal.Auth;
using VelriNor.WebPortal.Components.Shared;
using VelriNor.WebPortal.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace VelriNor.WebPortal.Components.Pages
{
    [Route("/licensing")]
    public class Licensing : ComponentBase, IDisposable
    {
        /// <summary>
        /// Largest .dvmlic the browser picker will read. The file is a small text envelope,
        /// so anything bigger is almost certainly the wrong file.
        /// </summary>
        internal const long MaxLicenseFileBytes = 64 * 1024;

        /// <summary>
        /// Target of both the header's Buy button and every plan card's Buy link. Both open it in a
        /// new tab with rel=noopener.
        /// </summary>
        private const string BuyUrl = "https://vendor.example/fortress-remote-monitoring-software.html";

        /// <summary>
        /// SVG path data passed as the Path parameter of the Icon component through AddIcon, or as
        /// the Icon parameter of KpiTile and EmptyState. Each constant is a single path string.
        /// </summary>
        private const string KeyIcon = "m16.555 3.843l3.602 3.602a2.877 2.877 0 0 1 0 4.069l-2.643 2.643a2.877 2.877 0 0 1-4.069 0l-.301-.301l-6.558 6.558a2 2 0 0 1-1.239.578L5.172 21H4a1 1 0 0 1-.993-.883L3 20v-1.172a2 2 0 0 1 .467-1.284l.119-.13L4 17h2v-2h2v-2l2.144-2.144l-.301-.301a2.877 2.877 0 0 1 0-4.069l2.643-2.643a2.877 2.877 0 0 1 4.069 0M15 9h.01";
        private const string ExpiryIcon = "M16.555 3.843l3.602 3.602a2.877 2.877 0 0 1 0 4.069l-2.643 2.643a2.877 2.877 0 0 1-4.069 0l-.301-.301l-6.558 6.558A2 2 0 0 1 5.172 21H3v-2.172a2 2 0 0 1 .586-1.414l6.558-6.558l-.301-.301a2.877 2.877 0 0 1 0-4.069l2.643-2.643a2.877 2.877 0 0 1 4.069 0M15 9h.01";
        private const string MailIcon = "M3 7a2 2 0 0 1 2-2h14a2 2 0 0 1 2 2v10a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2zm0 0l9 6l9-6";
        private const string AlertIcon = "M12 9v4m-1.637-9.409L2.257 17.125a1.914 1.914 0 0 0 1.636 2.871h16.214a1.914 1.914 0 0 0 1.636-2.87L13.637 3.59a1.914 1.914 0 0 0-3.274 0M12 16h.01";
        private const string MonitorIcon = "M3 5a1 1 0 0 1 1-1h16a1 1 0 0 1 1 1v10a1 1 0 0 1-1 1H4a1 1 0 0 1-1-1zm4 15h10m-8-4v4m6-4v4";
        private const string HelpIcon = "M3 12a9 9 0 1 0 18 0a9 9 0 1 0-18 0m9 5v.01M12 13.5a1.5 1.5 0 0 1 1-1.5a2.6 2.6 0 1 0-3-4";
        private const string CopyIcon = "M7 9.667A2.667 2.667 0 0 1 9.667 7h8.666A2.667 2.667 0 0 1 21 9.667v8.666A2.667 2.667 0 0 1 18.333 21H9.667A2.667 2.667 0 0 1 7 18.333zM4.012 16.737A2 2 0 0 1 3 15V5c0-1.1.9-2 2-2h10c.75 0 1.158.385 1.5 1";
        private const string CheckIcon = "M3 12a9 9 0 1 0 18 0a9 9 0 1 0-18 0M9 12l2 2l4-4";

        [Inject] private IJSRuntime JS { get; set; } = default!;
        [Inject] private ToastService Toasts { get; set; } = default!;
        [Inject] private PortalUser User { get; set; } = default!;
        /// <summary>
        /// The page reads Monitor.Current before any request and calls Monitor.Set whenever it gets
        /// a newer status, from the status fetch or from a successful apply.
        /// </summary>
        [Inject] private ILicenseStatusMonitor Monitor { get; set; } = default!;
        [Inject] private ILicenseClient Licenses { get; set; } = default!;

        /// <summary>
        /// Shared by every license-client call and by the file read, so that Dispose can stop all
        /// of them at once. Each catch block that sees the resulting OperationCanceledException
        /// leaves page state alone.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();

        /// <summary>
        /// Null means the status is still unknown. Most sections check it to choose between loading
        /// skeletons, hiding themselves or rendering real values.
        /// </summary>
        private LicenseStatusData? _status;
        private IReadOnlyList<LicenseHistoryItem>? _history;
        private IReadOnlyList<LicensePlanItem>? _plans;
        /// <summary>
        /// Page-level error from the status fetch. It is kept apart from _applyError, which only
        /// the apply form shows.
        /// </summary>
        private string? _error;

        private bool _canManage;
        /// <summary>
        /// True while ApplyAsync is awaiting the server. It disables the text box, the file picker
        /// and the submit button, and guards ApplyAsync against re-entry.
        /// </summary>
        private bool _applying;
        private string? _licenseText;
        private string? _applyError;
        private string? _applyMessage;

        /// <summary>
        /// Checks run in order, so an expired license shows "danger" even if it would also count as
        /// expiring soon. With no status yet the tone is "neutral".
        /// </summary>
        private string ExpiryTone => _status is null
            ? "neutral"
            : _status.IsExpired ? "danger"
            : _status.IsExpiringSoon ? "warning"
            : "success";

        /// <summary>
        /// Converts to UTC before formatting, so an offset timestamp near midnight can show the
        /// neighbouring UTC day. The format gives an abbreviated month, the day without a leading
        /// zero and a four-digit year.
        /// </summary>
        private static string Date(DateTimeOffset when) => when.UtcDateTime.ToString("MMM d, yyyy");

        /// <summary>
        /// Uses two sequence numbers, sequence and sequence + 1. That is why each caller skips the
        /// next number, for example 13 then 15, or 20 then 22.
        /// </summary>
        private static void AddIcon(RenderTreeBuilder builder, int sequence, string path)
        {
            builder.OpenComponent<Icon>(sequence);
            builder.AddComponentParameter(sequence + 1, "Path", path);
            builder.CloseComponent();
        }

        /// <summary>
        /// Every builder call uses a fixed literal sequence number so the renderer can match frames
        /// between renders. The numbers are unique across all Build methods because they write into
        /// the same builder. The head sections always render, and the apply form and history appear
        /// only for users with the manage permission.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            // The title fragment gets its own builder, so its sequence number 2 does not collide
            // with the outer tree.
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Licensing · VelriNor")));
            builder.CloseComponent();

            builder.OpenComponent<PageHeader>(4);
            builder.AddComponentParameter(5, "Title", "Licensing");
            builder.AddComponentParameter(6, "Subtitle", "Edition, seats and renewal for this installation");
            // The header actions are passed as a RenderFragment, so BuildHeaderActions runs with
            // the PageHeader's builder and numbers 8 to 23.
            builder.AddAttribute(7, "Actions", (RenderFragment)BuildHeaderActions);
            builder.CloseComponent();

            BuildAlerts(builder);
            BuildSummary(builder);
            BuildDetails(builder);
            BuildPlans(builder);

            if (_canManage)
            {
                BuildApplyForm(builder);
                BuildHistory(builder);
            }
            else if (_status is not null)
            {
                // Shown only once a status exists, so users without the permission do not see the
                // hint over an empty loading page. Number 316 sits above every other sequence used
                // in this tree.
                builder.AddMarkupContent(316, "<p class=\"muted licensing-hint\">Applying a license needs the “Manage licensing” permission.</p>");
            }
        }

        private void BuildHeaderActions(RenderTreeBuilder builder)
        {
            builder.OpenElement(8, "a");
            builder.AddAttribute(9, "class", "btn btn-primary");
            builder.AddAttribute(10, "href", BuyUrl);
            builder.AddAttribute(11, "target", "_blank");
            builder.AddAttribute(12, "rel", "noopener");
            AddIcon(builder, 13, KeyIcon);
            builder.AddContent(15, " Buy license");
            builder.CloseElement();

            builder.AddMarkupContent(16, " ");

            builder.OpenElement(17, "a");
            builder.AddAttribute(18, "class", "btn btn-secondary");
            // Both the mailto link and the shown address come from SupportInfo with the current
            // status, which may still be null before the first load.
            builder.AddAttribute(19, "href", SupportInfo.LicenceMailto(_status));
            AddIcon(builder, 20, MailIcon);
            builder.AddContent(22, " Buy or renew: ");
            builder.AddContent(23, SupportInfo.SupportEmail(_status));
            builder.CloseElement();
        }

        private void BuildAlerts(RenderTreeBuilder builder)
        {
            // The status-fetch error renders even when a cached status from the monitor is also
            // shown below it.
            if (_error is not null)
            {
                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "alert alert-danger");
                builder.AddAttribute(26, "role", "alert");
                AddIcon(builder, 27, AlertIcon);
                builder.AddMarkupContent(29, " ");
                builder.OpenElement(30, "span");
                builder.AddContent(31, _error);
                builder.CloseElement();
                builder.CloseElement();
            }

            // Everything after this point needs a status, so nothing more renders while it is
            // unknown.
            if (_status is not { } status)
                return;

            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "license-headline");
            builder.OpenElement(34, "span");
            builder.AddAttribute(35, "class", "license-edition");
            builder.AddContent(36, LicenseDisplay.EditionText(status));
            builder.CloseElement();
            builder.AddMarkupContent(37, " ");
            builder.OpenElement(38, "span");
            builder.AddAttribute(39, "class", $"pill pill-{LicenseDisplay.PillTone(status)} license-status");
            builder.AddContent(40, LicenseDisplay.PillText(status));
            builder.CloseElement();
            builder.AddMarkupContent(41, " ");
            builder.OpenElement(42, "span");
            builder.AddAttribute(43, "class", "muted");
            builder.AddContent(44, status.TypeLabel);
            builder.CloseElement();
            builder.CloseElement();

            // Either the server's flag or the raw counts trigger the warning. With 12 used and 10
            // seats, the count is 12 - 10 = 2 computers. Math.Max stops the number from going
            // below zero when only the flag is set.
            if (status.IsOverSeats || status.SeatsUsed > status.Seats)
            {
                builder.OpenElement(45, "div");
                builder.AddAttribute(46, "class", "alert alert-warning");
                builder.AddAttribute(47, "role", "status");
                AddIcon(builder, 48, AlertIcon);
                builder.AddMarkupContent(50, " ");
                builder.OpenElement(51, "span");
                builder.AddContent(52, Math.Max(0, status.SeatsUsed - status.Seats));
                builder.AddContent(53, " more computer(s) are enrolled than the license covers.");
                builder.CloseElement();
                builder.CloseElement();
            }

            // The server's free-text message appears only when it holds something other than
            // whitespace.
            if (!string.IsNullOrWhiteSpace(status.Message))
            {
                builder.OpenElement(54, "div");
                builder.AddAttribute(55, "class", "alert alert-info");
                builder.AddAttribute(56, "role", "status");
                AddIcon(builder, 57, KeyIcon);
                builder.AddMarkupContent(59, " ");
                builder.OpenElement(60, "span");
                builder.AddContent(61, status.Message);
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        private void BuildSummary(RenderTreeBuilder builder)
        {
            builder.OpenElement(62, "section");
            builder.AddAttribute(63, "class", "kpi-grid licensing-kpis");
            builder.AddAttribute(64, "aria-label", "License summary");

            // Tone and percentage fall back to "neutral" and 0 while loading, so the card's CSS
            // class is valid before data arrives.
            var seatsTone = _status is null ? "neutral" : LicenseDisplay.SeatsTone(_status);
            int usage = _status?.UsagePercent ?? 0;

            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", $"card kpi kpi-{seatsTone}");
            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "kpi-head");
            builder.AddMarkupContent(69, "<span class=\"kpi-label\">Seats used</span> ");
            builder.OpenElement(70, "span");
            builder.AddAttribute(71, "class", "kpi-icon");
            builder.AddAttribute(72, "aria-hidden", "true");
            AddIcon(builder, 73, MonitorIcon);
            builder.CloseElement();
            builder.CloseElement();

            // While loading, only a skeleton value renders in place of the count, meter and hint.
            if (_status is null)
            {
                builder.AddMarkupContent(75, "<span class=\"kpi-value skeleton\" aria-label=\"Loading\"></span>");
            }
            else
            {
                builder.OpenElement(76, "span");
                builder.AddAttribute(77, "class", "kpi-value mono");
                builder.AddContent(78, _status.SeatsUsed);
                builder.AddContent(79, " ");
                builder.OpenElement(80, "span");
                builder.AddAttribute(81, "class", "licensing-of");
                builder.AddContent(82, "/ ");
                builder.AddContent(83, _status.Seats);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(84, " ");

                // A 100-unit wide viewBox with preserveAspectRatio="none" lets the fill rect's
                // width act directly as a percentage of the track.
                builder.OpenElement(85, "svg");
                builder.AddAttribute(86, "class", "licensing-meter");
                builder.AddAttribute(87, "viewBox", "0 0 100 6");
                builder.AddAttribute(88, "preserveAspectRatio", "none");
                builder.AddAttribute(89, "role", "meter");
                builder.AddAttribute(90, "aria-label", "Seats in use");
                builder.AddAttribute(91, "aria-valuemin", "0");
                builder.AddAttribute(92, "aria-valuemax", "100");
                // UsagePercent can exceed 100 when over seats, so the meter values are capped. At
                // 120, aria-valuenow and the fill width are both 100, while the hint below still
                // reads "120%".
                builder.AddAttribute(93, "aria-valuenow", Math.Min(usage, 100));
                builder.AddMarkupContent(94, "<rect class=\"licensing-meter-track\" x=\"0\" y=\"0\" width=\"100\" height=\"6\" rx=\"3\"></rect> ");
                builder.OpenElement(95, "rect");
                builder.AddAttribute(96, "class", $"licensing-meter-fill licensing-{seatsTone}");
                builder.AddAttribute(97, "x", "0");
                builder.AddAttribute(98, "y", "0");
                builder.AddAttribute(99, "width", Math.Clamp(usage, 0, 100));
                builder.AddAttribute(100, "height", "6");
                builder.AddAttribute(101, "rx", "3");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(102, " ");

                builder.OpenElement(103, "span");
                builder.AddAttribute(104, "class", "kpi-hint");
                builder.AddContent(105, usage);
                builder.AddContent(106, "% of licensed seats in use");
                builder.CloseElement();
            }
            builder.CloseElement();

            // Null while loading lets KpiTile show its own empty state. A loaded license without
            // an expiry date reads "Never".
            string? expires = _status is null
                ? null
                : _status.ExpiresAt is { } expiresAt ? Date(expiresAt) : "Never";

            builder.OpenComponent<KpiTile>(108);
            builder.AddComponentParameter(109, "Label", "Expires");
            builder.AddComponentParameter(110, "Icon", ExpiryIcon);
            builder.AddComponentParameter(111, "Tone", ExpiryTone);
            builder.AddComponentParameter(112, "Value", expires);
            builder.AddComponentParameter(113, "Hint", _status is null ? null : LicenseDisplay.DaysLeftText(_status));
            builder.CloseComponent();

            // A missing support date shows a dash rather than "Never", unlike the expiry tile.
            string? supportUntil = _status is null
                ? null
                : _status.SupportUntil is { } supportDate ? Date(supportDate) : "—";

            builder.OpenComponent<KpiTile>(115);
            builder.AddComponentParameter(116, "Label", "Support until");
            builder.AddComponentParameter(117, "Icon", HelpIcon);
            builder.AddComponentParameter(118, "Tone", "info");
            builder.AddComponentParameter(119, "Value", supportUntil);
            builder.CloseComponent();

            builder.CloseElement();
        }

        private void BuildDetails(RenderTreeBuilder builder)
        {
            // The details card is left out entirely until a status is known.
            if (_status is not { } license)
                return;

            builder.OpenElement(120, "section");
            builder.AddAttribute(121, "class", "card licensing-section");
            builder.AddAttribute(122, "aria-labelledby", "license-details-title");
            builder.AddMarkupContent(123, "<header class=\"card-header\"><h2 class=\"card-title\" id=\"license-details-title\">License details</h2></header>");
            builder.OpenElement(124, "div");
            builder.AddAttribute(125, "class", "card-body");
            builder.OpenElement(126, "dl");
            builder.AddAttribute(127, "class", "settings-facts license-facts");

            builder.AddMarkupContent(128, "<dt>Licensed to</dt>");
            builder.OpenElement(129, "dd");
            // Empty customer or license ID values show a dash so the definition list keeps its
            // shape. The email is only appended when present.
            builder.AddContent(130, string.IsNullOrEmpty(license.Customer) ? "—" : license.Customer);
            if (!string.IsNullOrEmpty(license.Email))
            {
                builder.OpenElement(131, "span");
                builder.AddAttribute(132, "class", "muted mono");
                builder.AddMarkupContent(133, " · ");
                builder.AddContent(134, license.Email);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.AddMarkupContent(136, "<dt>Edition</dt>");
            builder.OpenElement(137, "dd");
            builder.AddContent(138, license.TierLabel);
            builder.CloseElement();

            builder.AddMarkupContent(140, "<dt>Type</dt>");
            builder.OpenElement(141, "dd");
            builder.AddContent(142, license.TypeLabel);
            // AddContent with null adds nothing, so the built-in trial suffix only appears for
            // that case.
            builder.AddContent(143, license.IsBuiltInTrial ? " (built-in trial)" : null);
            builder.CloseElement();

            builder.AddMarkupContent(145, "<dt>License ID</dt>");
            builder.OpenElement(146, "dd");
            builder.AddAttribute(147, "class", "mono");
            builder.AddContent(148, string.IsNullOrEmpty(license.LicenseId) ? "—" : license.LicenseId);
            builder.CloseElement();

            builder.AddMarkupContent(150, "<dt>Verified with</dt>");
            builder.OpenElement(151, "dd");
            builder.AddAttribute(152, "class", "mono");
            builder.AddContent(153, license.SigningKeyLabel ?? "—");
            builder.CloseElement();

            builder.AddMarkupContent(155, "<dt>Installation ID</dt>");
            builder.OpenElement(156, "dd");
            var installation = license.InstallationId;
            // A null installation ID replaces the value and Copy button with a note saying
            // administrators can see it.
            if (installation is not null)
            {
                builder.OpenElement(157, "span");
                builder.AddAttribute(158, "class", "license-installation");
                builder.OpenElement(159, "span");
                builder.AddAttribute(160, "class", "mono license-installation-id");
                builder.AddContent(161, installation);
                builder.CloseElement();
                builder.AddMarkupContent(162, " ");
                builder.OpenElement(163, "button");
                builder.AddAttribute(164, "type", "button");
                builder.AddAttribute(165, "class", "btn btn-ghost btn-sm");
                // The lambda captures the local installation value, so the click copies the ID
                // that was rendered.
                builder.AddAttribute(166, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CopyAsync(installation, "Installation ID")));
                AddIcon(builder, 167, CopyIcon);
                builder.AddMarkupContent(169, " Copy");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(170, "<span class=\"muted\">Visible to license administrators</span>");
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        private void BuildPlans(RenderTreeBuilder builder)
        {
            // A null catalogue (after a failed load) and an empty one both hide the plans section.
            if (_plans is not { Count: > 0 } plans)
                return;

            builder.OpenElement(171, "section");
            builder.AddAttribute(172, "class", "licensing-section");
            builder.AddAttribute(173, "aria-labelledby", "license-plans-title");
            builder.AddMarkupContent(174, "<h2 class=\"card-title\" id=\"license-plans-title\">Plans</h2>");
            builder.OpenElement(175, "div");
            builder.AddAttribute(176, "class", "plan-grid");

            // Each plan card reuses the same sequence numbers on each loop pass. The renderer
            // matches cards by position, since no key is set.
            foreach (var plan in plans)
            {
                builder.OpenElement(177, "article");
                builder.AddAttribute(178, "class", "card plan-card");

                builder.OpenElement(179, "header");
                builder.OpenElement(180, "h3");
                builder.AddAttribute(181, "class", "plan-name");
                builder.AddContent(182, plan.Name);
                builder.CloseElement();
                builder.AddMarkupContent(183, " ");
                builder.OpenElement(184, "span");
                builder.AddAttribute(185, "class", "muted");
                builder.AddContent(186, plan.TierLabel);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(188, "div");
                builder.AddAttribute(189, "class", "plan-price");
                builder.AddContent(190, plan.PriceText);
                builder.CloseElement();

                // Tax and support lines are left out when their text is empty. The seats and term
                // lines always render.
                if (plan.TaxText.Length > 0)
                {
                    builder.OpenElement(191, "div");
                    builder.AddAttribute(192, "class", "muted plan-tax");
                    builder.AddContent(193, plan.TaxText);
                    builder.CloseElement();
                }

                builder.OpenElement(194, "ul");
                builder.AddAttribute(195, "class", "plan-facts");
                builder.OpenElement(196, "li");
                builder.AddContent(197, plan.SeatsText);
                builder.CloseElement();
                builder.OpenElement(199, "li");
                builder.AddContent(200, plan.TermText);
                builder.CloseElement();
                if (plan.SupportText.Length > 0)
                {
                    builder.OpenElement(201, "li");
                    builder.AddContent(202, plan.SupportText);
                    builder.CloseElement();
                }
                builder.CloseElement();

                // The features list is only emitted when the plan has at least one feature, so no
                // empty ul is left in the card.
                if (plan.Features.Count > 0)
                {
                    builder.OpenElement(203, "ul");
                    builder.AddAttribute(204, "class", "plan-features");
                    foreach (var feature in plan.Features)
                    {
                        builder.OpenElement(205, "li");
                        builder.AddContent(206, feature);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }

                if (!string.IsNullOrWhiteSpace(plan.Note))
                {
                    builder.OpenElement(207, "p");
                    builder.AddAttribute(208, "class", "muted plan-note");
                    builder.AddContent(209, plan.Note);
                    builder.CloseElement();
                }

                builder.OpenElement(210, "a");
                builder.AddAttribute(211, "class", "btn btn-primary plan-buy");
                builder.AddAttribute(212, "href", BuyUrl);
                builder.AddAttribute(213, "target", "_blank");
                builder.AddAttribute(214, "rel", "noopener");
                builder.AddContent(215, "Buy");
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        private void BuildApplyForm(RenderTreeBuilder builder)
        {
            builder.OpenElement(216, "section");
            builder.AddAttribute(217, "class", "card licensing-section licensing-apply");
            builder.AddAttribute(218, "aria-labelledby", "license-apply-title");
            builder.AddMarkupContent(219, "<header class=\"card-header\"><h2 class=\"card-title\" id=\"license-apply-title\">Apply license</h2></header>");

            builder.OpenElement(220, "form");
            builder.AddAttribute(221, "class", "card-body form-stack");
            // Submitting the form calls ApplyAsync. The button below is type=submit, so clicking
            // it or pressing Enter in a form field both route here.
            builder.AddAttribute(222, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, ApplyAsync));
            builder.AddMarkupContent(223,
                "<p class=\"muted\">Paste the license key (it starts with <span class=\"mono\">DVMF1.</span>) or choose the <span class=\"mono\">.dvmlic</span> file you received. " +
                "When the Server can reach licence.vendor.example the license is activated online and bound to this installation; " +
                "offline, the signed key is accepted as-is.</p>");

            builder.OpenElement(224, "div");
            builder.AddAttribute(225, "class", "field");
            builder.AddMarkupContent(226, "<label for=\"license-text\">License key</label>");
            builder.OpenElement(227, "textarea");
            builder.AddAttribute(228, "id", "license-text");
            builder.AddAttribute(229, "class", "textarea mono license-text");
            builder.AddAttribute(230, "rows", "5");
            builder.AddAttribute(231, "spellcheck", "false");
            builder.AddAttribute(232, "autocomplete", "off");
            builder.AddAttribute(233, "placeholder", "DVMF1.…");
            // A false bool attribute is omitted by the renderer, so the field is only disabled
            // while an apply is in flight.
            builder.AddAttribute(234, "disabled", _applying);
            // Hand-written two-way binding: the value attribute reflects _licenseText, and the
            // oninput binder writes each keystroke back into it.
            builder.AddAttribute(235, "value", BindConverter.FormatValue(_licenseText));
            builder.AddAttribute(236, "oninput", EventCallback.Factory.CreateBinder(this, value => _licenseText = value, _licenseText));
            // Tells the renderer that the oninput binder updates the value attribute, so diffing
            // treats the browser's current text as the last rendered value.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(238, "div");
            builder.AddAttribute(239, "class", "field");
            builder.AddMarkupContent(240, "<label for=\"license-file\">…or license file</label>");
            builder.OpenComponent<InputFile>(241);
            builder.AddComponentParameter(242, "id", "license-file");
            builder.AddComponentParameter(243, "class", "input license-file");
            builder.AddComponentParameter(244, "accept", ".dvmlic");
            // Choosing a file goes through OnFileChosenAsync, which fills the same _licenseText
            // that the textarea shows.
            builder.AddComponentParameter(245, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnFileChosenAsync));
            builder.AddComponentParameter(246, "disabled", _applying);
            builder.CloseComponent();
            builder.AddMarkupContent(248, "<span class=\"field-hint\">A .dvmlic file of up to 64 KB. Its contents appear in the box above.</span>");
            builder.CloseElement();

            // Apply and file errors show inline here rather than in the page alert, and they are
            // cleared at the start of each new file pick or apply.
            if (_applyError is not null)
            {
                builder.OpenElement(249, "p");
                builder.AddAttribute(250, "class", "validation-message");
                builder.AddAttribute(251, "role", "alert");
                builder.AddContent(252, _applyError);
                builder.CloseElement();
            }

            if (_applyMessage is not null)
            {
                builder.OpenElement(253, "div");
                builder.AddAttribute(254, "class", "alert alert-success");
                builder.AddAttribute(255, "role", "status");
                AddIcon(builder, 256, CheckIcon);
                builder.AddMarkupContent(258, " ");
                builder.OpenElement(259, "span");
                builder.AddContent(260, _applyMessage);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(261, "div");
            builder.OpenElement(262, "button");
            builder.AddAttribute(263, "type", "submit");
            builder.AddAttribute(264, "class", "btn btn-primary");
            // Enabled only when not applying and the text holds something other than whitespace.
            // ApplyAsync repeats this check itself.
            builder.AddAttribute(265, "disabled", _applying || string.IsNullOrWhiteSpace(_licenseText));
            builder.AddContent(266, _applying ? "Applying…" : "Apply license");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        private void BuildHistory(RenderTreeBuilder builder)
        {
            builder.OpenElement(267, "section");
            builder.AddAttribute(268, "class", "card licensing-section");
            builder.AddAttribute(269, "aria-labelledby", "license-history-title");
            builder.AddMarkupContent(270, "<header class=\"card-header\"><h2 class=\"card-title\" id=\"license-history-title\">History</h2></header>");

            // Three states: null while loading shows a skeleton, an empty list shows the
            // empty-state panel, and anything else shows the table. After a failed load the list
            // is empty, so the empty state appears alongside a warning toast.
            if (_history is null)
            {
                builder.AddMarkupContent(271, "<div class=\"card-body\"><span class=\"skeleton\" aria-label=\"Loading\"></span></div>");
            }
            else if (_history.Count == 0)
            {
                builder.OpenComponent<EmptyState>(272);
                builder.AddComponentParameter(273, "Icon", KeyIcon);
                builder.AddComponentParameter(274, "Title", "No licenses applied yet");
                builder.AddComponentParameter(275, "Text", "Licenses you apply are listed here.");
                builder.CloseComponent();
            }
            else
            {
                builder.OpenElement(276, "div");
                builder.AddAttribute(277, "class", "table-wrap");
                builder.OpenElement(278, "table");
                builder.AddAttribute(279, "class", "table license-history");
                builder.AddMarkupContent(280,
                    "<thead><tr><th scope=\"col\">Applied</th> <th scope=\"col\">Edition</th> <th scope=\"col\">Type</th> " +
                    "<th scope=\"col\" class=\"num\">Seats</th> <th scope=\"col\">Customer</th> <th scope=\"col\">Expires</th> " +
                    "<th scope=\"col\">By</th> <th scope=\"col\">Source</th> <th scope=\"col\">Key</th> <th scope=\"col\">License ID</th></tr></thead>");
                builder.OpenElement(281, "tbody");

                foreach (var item in _history)
                {
                    builder.OpenElement(282, "tr");

                    builder.OpenElement(283, "td");
                    builder.AddContent(284, Date(item.AppliedAt));
                    // The pill marks the entry the server flags as current, so one row is
                    // highlighted next to its applied date.
                    if (item.IsCurrent)
                        builder.AddMarkupContent(285, "<span class=\"pill pill-success\">Current</span>");
                    builder.CloseElement();

                    builder.OpenElement(287, "td");
                    builder.AddContent(288, LicenseTiers.Label(item.Tier));
                    builder.CloseElement();

                    builder.OpenElement(290, "td");
                    builder.AddContent(291, LicenseTypes.Label(item.Type));
                    builder.CloseElement();

                    builder.OpenElement(293, "td");
                    builder.AddAttribute(294, "class", "num");
                    builder.AddContent(295, item.Seats);
                    builder.CloseElement();

                    builder.OpenElement(297, "td");
                    builder.AddContent(298, item.Customer);
                    builder.CloseElement();

                    builder.OpenElement(300, "td");
                    // Entries without an expiry read "Never", matching the Expires tile.
                    builder.AddContent(301, item.ExpiresAt is { } expiresAt ? Date(expiresAt) : "Never");
                    builder.CloseElement();

                    builder.OpenElement(303, "td");
                    builder.AddContent(304, item.AppliedBy);
                    builder.CloseElement();

                    builder.OpenElement(306, "td");
                    builder.AddContent(307, item.Source);
                    builder.CloseElement();

                    builder.OpenElement(309, "td");
                    builder.AddAttribute(310, "class", "mono");
                    builder.AddContent(311, item.SigningKeyLabel);
                    builder.CloseElement();

                    builder.OpenElement(313, "td");
                    builder.AddAttribute(314, "class", "mono");
                    builder.AddContent(315, item.LicenseId);
                    builder.CloseElement();

                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        protected override async Task OnInitializedAsync()
        {
            // This permission decides whether the apply form and history are built and whether the
            // history is fetched at all.
            _canManage = User.Has("licensing.manage");

            // From the shared monitor first: the layout's nav entitlements may not have caught up
            // with a license applied on this box a moment ago, and no page should have to wait a
            // poll interval to show the right edition.
            _status = Monitor.Current;

            // During non-interactive prerendering, initialization stops with only the monitor's
            // cached status. The remote calls run in the interactive pass.
            if (!RendererInfo.IsInteractive)
                return;

            try
            {
                // A successful fetch replaces the cached status, shares it through the monitor and
                // clears any earlier error.
                _status = await Licenses.GetStatusAsync(_cts.Token);
                Monitor.Set(_status);
                _error = null;
            }
            catch (OperationCanceledException)
            {
                // Cancellation comes from Dispose. Returning here skips history and plans, since
                // the page is going away.
                return;
            }
            catch (Exception ex)
            {
                // A failed status fetch keeps any cached status on screen with the error above it,
                // and still goes on to load history and plans.
                _error = OpsErrors.Describe(ex, "view the license");
            }

            // History then plans, one after the other. Both loaders catch their own failures, so
            // neither can stop the other or fail initialization.
            await LoadHistoryAsync();
            await LoadPlansAsync();
        }

        private async Task LoadPlansAsync()
        {
            try
            {
                // Any failure, cancellation included, leaves _plans null, and the section then
                // renders nothing.
                _plans = await Licenses.GetPlansAsync(_cts.Token);
            }
            catch (Exception)
            {
                // The catalogue is decorative. The section renders nothing when it can't be had.
                _plans = null;
            }
        }

        private async Task LoadHistoryAsync()
        {
            // Users without the permission never request history, so _history stays null.
            // BuildHistory is not called for them.
            if (!_canManage)
                return;

            try
            {
                // On cancellation _history keeps its previous value.
                _history = await Licenses.GetHistoryAsync(_cts.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // A history failure must not blank the page. Show it empty, with a note.
                _history = [];
                Toasts.Show(OpsErrors.Describe(ex, "load the license history"), ToastKind.Warning);
            }
        }

        /// <summary>Reads the chosen .dvmlic into the text box. The server never handles the file itself.</summary>
        private async Task OnFileChosenAsync(InputFileChangeEventArgs e)
        {
            // Old messages are cleared first, so each pick starts from a clean form.
            _applyError = null;
            _applyMessage = null;

            var file = e.File;
            // Checking the reported size first rejects an oversized file with a clear message
            // before any bytes are read.
            if (file.Size > MaxLicenseFileBytes)
            {
                _applyError = "That file is larger than 64 KB. Choose the .dvmlic file you received.";
                return;
            }

            try
            {
                // The same limit is passed to the stream as a second cap on how much can be read.
                await using var stream = file.OpenReadStream(MaxLicenseFileBytes, _cts.Token);
                using var reader = new StreamReader(stream);
                // Trimming drops leading and trailing whitespace, such as a final newline. The
                // result replaces whatever text was in the box.
                _licenseText = (await reader.ReadToEndAsync(_cts.Token)).Trim();
            }
            catch (OperationCanceledException)
            {
            }
            catch (IOException)
            {
                // A read failure keeps the current text and asks for a retry or a paste.
                // Cancellation is ignored without a message.
                _applyError = "Couldn't read that file. Try again, or paste the license key instead.";
            }
        }

        private async Task ApplyAsync()
        {
            // Whitespace-only input trims to an empty string and nothing is sent. The _applying
            // check turns a second submit during an apply into a no-op.
            var text = _licenseText?.Trim();
            if (_applying || string.IsNullOrEmpty(text))
                return;

            // Set before the first await, so the render that happens while awaiting already shows
            // disabled inputs and "Applying…".
            _applying = true;
            _applyError = null;
            _applyMessage = null;

            try
            {
                var applied = await Licenses.ApplyAsync(text, _cts.Token);

                // The returned status becomes the page's status and the monitor's, so other views
                // pick up the new edition without waiting.
                _status = applied.Status;
                Monitor.Set(applied.Status);
                _error = null;
                _licenseText = null;
                // Priority: the server's own message, then the online-activation wording, then a
                // plain fallback. An empty message with ActivatedOnline false yields "License
                // applied.".
                _applyMessage = !string.IsNullOrWhiteSpace(applied.Message)
                    ? applied.Message
                    : applied.ActivatedOnline
                        ? "License activated online and bound to this installation."
                        : "License applied.";

                Toasts.Show("License applied", ToastKind.Success);
                // Reloaded so the new entry appears. LoadHistoryAsync handles its own failures, so
                // a history error cannot turn a successful apply into an apply error.
                await LoadHistoryAsync();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Server and validation failures show inline under the form. The entered text
                // stays so it can be corrected.
                _applyError = OpsErrors.Describe(ex, "apply the license");
            }
            finally
            {
                // Runs on success, failure and cancellation alike, so the form is always
                // re-enabled.
                _applying = false;
            }
        }

        private async Task CopyAsync(string text, string what)
        {
            try
            {
                // Copies through JavaScript interop. A JSException from the browser side becomes a
                // warning toast asking for a manual copy.
                await JS.InvokeVoidAsync("bradanexPortal.copyText", text);
                Toasts.Show($"{what} copied", ToastKind.Success);
            }
            catch (JSException)
            {
                Toasts.Show($"Couldn't copy — select the {what} and copy it by hand.", ToastKind.Warning);
            }
        }

        /// <summary>
        /// Cancelling the shared token makes pending calls end with OperationCanceledException,
        /// which their handlers absorb. ApplyAsync's finally block still resets _applying.
        /// </summary>
        public void Dispose() => _cts.Cancel();
    }
}
