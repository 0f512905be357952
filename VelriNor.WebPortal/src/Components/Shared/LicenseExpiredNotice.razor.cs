/*
 * Renders the lockout page for an expired license: a browser title, a page header, then a card
 * holding an EmptyState whose text comes from LicenseDisplay.BannerText for the monitor's current
 * status. RenderActions is passed as that EmptyState's ChildContent, so its buttons and support
 * line appear inside the same centred block, after the title and text. The banner text, the e-mail
 * link and the support address each read License.Current during the render, so they reflect the
 * status at the moment this component renders.
 */
using VelriNor.Console.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace VelriNor.WebPortal.Components.Shared;

/// <summary>
/// The full-page lockout content for an expired license, reusing the portal's
/// standard markup: the shared <see cref="EmptyState"/> for the message, one card
/// for the calls to action (apply, buy, or renew by e-mail).
/// </summary>
public class LicenseExpiredNotice : ComponentBase
{
    private const string LockIcon = "M5 13a2 2 0 0 1 2-2h10a2 2 0 0 1 2 2v6a2 2 0 0 1-2 2H7a2 2 0 0 1-2-2zM11 16a1 1 0 1 0 2 0a1 1 0 1 0-2 0M8 11V7a4 4 0 1 1 8 0v4";
    private const string KeyIcon = "m16.555 3.843l3.602 3.602a2.877 2.877 0 0 1 0 4.069l-2.643 2.643a2.877 2.877 0 0 1-4.069 0l-.301-.301l-6.558 6.558a2 2 0 0 1-1.239.578L5.172 21H4a1 1 0 0 1-.993-.883L3 20v-1.172a2 2 0 0 1 .467-1.284l.119-.13L4 17h2v-2h2v-2l2.144-2.144l-.301-.301a2.877 2.877 0 0 1 0-4.069l2.643-2.643a2.877 2.877 0 0 1 4.069 0M15 9h.01";
    private const string MailIcon = "M3 7a2 2 0 0 1 2-2h14a2 2 0 0 1 2 2v10a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2zm0 0l9 6l9-6";
    private const string PurchaseUrl = "https://vendor.example/remote-monitoring.html";

    /// <summary>
    /// Set by dependency injection before the first render; null! only quiets the nullable warning
    /// until then.
    /// </summary>
    [Inject]
    private ILicenseStatusMonitor License { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // PageTitle sets the browser tab title rather than any visible heading.
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "License expired · VelriNor")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenComponent<PageHeader>(4);
        builder.AddComponentParameter(5, "Title", "License expired — apply a new license");
        builder.CloseComponent();
        builder.AddMarkupContent(6, "\n\n");

        builder.OpenElement(7, "section");
        builder.AddAttribute(8, "class", "card license-expired");
        builder.OpenComponent<EmptyState>(9);
        builder.AddComponentParameter(10, "Icon", LockIcon);
        builder.AddComponentParameter(11, "Title", "Operations are paused");
        builder.AddComponentParameter(12, "Text", LicenseDisplay.BannerText(License.Current));
        builder.AddComponentParameter(13, "ChildContent", (RenderFragment)RenderActions);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Sequence numbers continue from 14 here; they belong to this fragment's own builder, so they
    /// only need to stay unique and constant within it.
    /// </summary>
    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "upgrade-actions");

        builder.OpenElement(16, "a");
        builder.AddAttribute(17, "class", "btn btn-primary");
        // A relative href, so it resolves against the document's base URI to the in-app licensing
        // page.
        builder.AddAttribute(18, "href", "licensing");
        builder.OpenComponent<Icon>(19);
        builder.AddComponentParameter(20, "Path", KeyIcon);
        builder.CloseComponent();
        builder.AddContent(21, " Apply license");
        builder.CloseElement();
        builder.AddMarkupContent(22, "\n            ");

        builder.OpenElement(23, "a");
        builder.AddAttribute(24, "class", "btn btn-secondary");
        builder.AddAttribute(25, "href", PurchaseUrl);
        // Opens the purchase page in a new tab; noopener keeps that tab from reaching back to this
        // window through window.opener.
        builder.AddAttribute(26, "target", "_blank");
        builder.AddAttribute(27, "rel", "noopener");
        builder.OpenComponent<Icon>(28);
        builder.AddComponentParameter(29, "Path", KeyIcon);
        builder.CloseComponent();
        builder.AddContent(30, " Buy license");
        builder.CloseElement();
        builder.AddMarkupContent(31, "\n            ");

        builder.OpenElement(32, "a");
        builder.AddAttribute(33, "class", "btn btn-secondary");
        // The target is built from the current license state on each render.
        builder.AddAttribute(34, "href", SupportInfo.LicenceMailto(License.Current));
        builder.OpenComponent<Icon>(35);
        builder.AddComponentParameter(36, "Path", MailIcon);
        builder.CloseComponent();
        builder.AddContent(37, " Buy or renew");
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(38, "\n        ");

        builder.OpenElement(39, "p");
        builder.AddAttribute(40, "class", "muted");
        builder.AddContent(41, "Buy or renew: ");
        // AddContent writes the address as encoded text, not markup.
        builder.AddContent(42, SupportInfo.SupportEmail(License.Current));
        builder.CloseElement();
    }
}
