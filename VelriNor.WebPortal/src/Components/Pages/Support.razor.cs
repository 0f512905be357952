/*
 * Renders the support page as a hand-built render tree with two cards: one holds the support
 * address, a prefilled email button, a copy button and a read-only diagnostics box, and the other
 * lists tips. The diagnostics text lives in one field, built from the app name, portal version,
 * the licence monitor's current status and the signed-in user's email. Initialization builds it
 * once; on an interactive render it then awaits a licence refresh capped at one minute and
 * rebuilds it. Disposal cancels that refresh through the shared token source, and the copy button
 * hands the same text to a browser-side function.
 */
using System.Reflection;
using VelriNor.Console.Services;
using VelriNor.WebPortal.Auth;
using VelriNor.WebPortal.Components.Shared;
using VelriNor.WebPortal.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace VelriNor.WebPortal.Components.Pages;

/// <summary>
/// Help &amp; support page: the support contact address, an email link with the
/// diagnostics filled in, a copy button and tips to try before contacting us.
/// Diagnostics come from the shared <see cref="SupportInfo.BuildDiagnostics"/>.
/// </summary>
[Route("/support")]
public class Support : ComponentBase, IDisposable
{
    [Inject] private ToastService Toasts { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private PortalUser User { get; set; } = default!;
    /// <summary>
    /// Supplies the licence status read on every render (support address, mailto link) and the
    /// refresh awaited during initialization.
    /// </summary>
    [Inject] private ILicenseStatusMonitor License { get; set; } = default!;

    /// <summary>The diagnostics snapshot's app-name line.</summary>
    internal const string AppName = "VelriNor web portal";

    /// <summary>The portal's version for diagnostics — the informational part of
    /// the assembly version, minus the source-revision suffix.</summary>
    internal static readonly string PortalVersion =
        typeof(Support).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion.Split('+')[0]
        ?? "unknown";

    private const string MailIconPath =
        "M3 7a2 2 0 0 1 2-2h14a2 2 0 0 1 2 2v10a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2zm0 0l9 6l9-6";

    private const string CopyIconPath =
        "M7 9.667A2.667 2.667 0 0 1 9.667 7h8.666A2.667 2.667 0 0 1 21 9.667v8.666A2.667 2.667 0 0 1 18.333 21H9.667A2.667 2.667 0 0 1 7 18.333zM4.012 16.737A2 2 0 0 1 3 15V5c0-1.1.9-2 2-2h10c.75 0 1.158.385 1.5 1";

    /// <summary>
    /// Its only use is cancelling the licence refresh in OnInitializedAsync when the component is
    /// disposed, which ends that wait early.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// The textarea, the mailto link and the copy button all read this one field, so they always
    /// show the same text; only Build replaces it.
    /// </summary>
    private string _diagnostics = string.Empty;

    /// <summary>
    /// Sequence numbers are literal per call site and must stay fixed across renders for Blazor's
    /// diffing; inside the tip loop every item reuses 61 and 62.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Read on each render, so once the refreshed status arrives and the page re-renders, the
        // shown address follows the current licence.
        var supportEmail = SupportInfo.SupportEmail(License.Current);

        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddMarkupContent(2, "Help &amp; Support · VelriNor")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenComponent<PageHeader>(4);
        builder.AddComponentParameter(5, "Title", "Help & Support");
        builder.AddComponentParameter(6, "Subtitle", "Contact BRADANEX Techno support");
        builder.CloseComponent();
        builder.AddMarkupContent(7, "\n\n");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "settings-grid");

        // Contact card
        builder.OpenElement(10, "section");
        builder.AddAttribute(11, "class", "card");
        builder.AddAttribute(12, "aria-labelledby", "support-contact");
        builder.AddMarkupContent(13,
            "<header class=\"card-header\"><h2 class=\"card-title\" id=\"support-contact\">Contact support</h2></header>\n        ");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "card-body form-stack");

        builder.OpenElement(16, "p");
        builder.AddContent(17, "Email us at ");
        builder.OpenElement(18, "a");
        builder.AddAttribute(19, "class", "mono");
        builder.AddAttribute(20, "href", "mailto:" + supportEmail);
        builder.AddContent(21, supportEmail);
        builder.CloseElement();
        builder.AddContent(22, ". The button below opens your email app with the diagnostics already filled in.");
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n            ");

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "settings-actions");

        builder.OpenElement(26, "a");
        builder.AddAttribute(27, "class", "btn btn-primary");
        // The link embeds the current diagnostics, so it matches whatever the last Build produced;
        // the third argument is passed as null.
        builder.AddAttribute(28, "href", SupportInfo.SupportMailto(License.Current, _diagnostics, null));
        builder.OpenComponent<Icon>(29);
        builder.AddComponentParameter(30, "Path", MailIconPath);
        builder.CloseComponent();
        builder.AddContent(31, " Send email");
        builder.CloseElement();
        builder.AddMarkupContent(32, "\n                ");

        builder.OpenElement(33, "button");
        builder.AddAttribute(34, "type", "button");
        builder.AddAttribute(35, "class", "btn btn-secondary");
        // Binding to this component means it re-renders after the handler completes, as Blazor
        // does for component event callbacks.
        builder.AddAttribute(36, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, CopyDiagnosticsAsync));
        builder.OpenComponent<Icon>(37);
        builder.AddComponentParameter(38, "Path", CopyIconPath);
        builder.CloseComponent();
        builder.AddContent(39, " Copy diagnostics");
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(40, "\n            ");

        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "field");
        builder.AddMarkupContent(43, "<label for=\"support-diagnostics\">Diagnostics</label>\n                ");
        builder.OpenElement(44, "textarea");
        builder.AddAttribute(45, "id", "support-diagnostics");
        builder.AddAttribute(46, "class", "textarea mono support-diagnostics");
        builder.AddAttribute(47, "rows", "9");
        // Added with no value, so it renders as the bare readonly attribute.
        builder.AddAttribute(48, "readonly");
        builder.AddAttribute(49, "value", _diagnostics);
        builder.CloseElement();
        builder.AddMarkupContent(50, "\n                ");
        builder.AddMarkupContent(51,
            "<span class=\"field-hint\">No passwords, tokens or enrollment tokens are included.</span>");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(52, "\n\n    ");

        // Tips card
        builder.OpenElement(53, "section");
        builder.AddAttribute(54, "class", "card");
        builder.AddAttribute(55, "aria-labelledby", "support-tips");
        builder.AddMarkupContent(56,
            "<header class=\"card-header\"><h2 class=\"card-title\" id=\"support-tips\">Before you contact us</h2></header>\n        ");
        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "class", "card-body");
        builder.OpenElement(59, "ul");
        builder.AddAttribute(60, "class", "support-tips");
        // One list item per tip, in the order the shared collection yields them; an empty
        // collection leaves an empty list.
        foreach (var tip in SupportInfo.BeforeYouContactUs)
        {
            builder.OpenElement(61, "li");
            builder.AddContent(62, tip);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        Build();
        // Without an interactive renderer (for example during prerendering) the page keeps the
        // first snapshot and does not wait on the licence refresh.
        if (!RendererInfo.IsInteractive) return;

        // Refresh the licence status (bounded) so the diagnostics don't show a
        // stale result; a cancelled refresh just keeps the snapshot built above.
        try { await License.GetAsync(TimeSpan.FromMinutes(1), _cts.Token); }
        catch (OperationCanceledException) { return; }
        // Rebuilds with the refreshed License.Current; ComponentBase re-renders after this method
        // returns, so the box and link pick up the new text.
        Build();
    }

    private void Build()
    {
        // Only the status and the user's email come from services; app name and version are fixed
        // for the process.
        _diagnostics = SupportInfo.BuildDiagnostics(
            app: AppName,
            appVersion: PortalVersion,
            status: License.Current,
            userEmail: User.Email);
    }

    /// <summary>
    /// Copies the same text the box shows and always ends in a toast: success when the browser call
    /// returns, a warning when it throws.
    /// </summary>
    private async Task CopyDiagnosticsAsync()
    {
        try
        {
            // Only a JSException from the browser side is caught below; any other exception
            // propagates to the caller.
            await JS.InvokeVoidAsync("bradanexPortal.copyText", _diagnostics);
            Toasts.Show("Diagnostics copied", ToastKind.Success);
        }
        catch (JSException)
        {
            // Points the user to copying by hand, which works because the textarea holds the full
            // diagnostics text.
            Toasts.Show(
                "Couldn't copy — select the diagnostics and copy them by hand.",
                ToastKind.Warning);
        }
    }

    // Cancels a licence refresh that is still pending.
    public void Dispose() => _cts.Cancel();
}
