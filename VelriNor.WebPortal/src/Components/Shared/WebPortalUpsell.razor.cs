/*
 * Fills the page shown when the installed license lacks the web portal: title, header, an info
 * alert naming the current edition, edition comparison cards, and links for licensing, buying and
 * contacting sales. Every license-dependent piece reads License.Current, which may be null. In
 * that case the edition sentence is dropped and null is passed on to the cards and to the support
 * helpers.
 */
using VelriNor.Console.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace VelriNor.WebPortal.Components.Shared;

public class WebPortalUpsell : ComponentBase
{
    private const string LockIcon = "M5 13a2 2 0 0 1 2-2h10a2 2 0 0 1 2 2v6a2 2 0 0 1-2 2H7a2 2 0 0 1-2-2zM11 16a1 1 0 1 0 2 0a1 1 0 1 0-2 0M8 11V7a4 4 0 1 1 8 0v4";
    private const string KeyIcon = "m16.555 3.843l3.602 3.602a2.877 2.877 0 0 1 0 4.069l-2.643 2.643a2.877 2.877 0 0 1-4.069 0l-.301-.301l-6.558 6.558a2 2 0 0 1-1.239.578L5.172 21H4a1 1 0 0 1-.993-.883L3 20v-1.172a2 2 0 0 1 .467-1.284l.119-.13L4 17h2v-2h2v-2l2.144-2.144l-.301-.301a2.877 2.877 0 0 1 0-4.069l2.643-2.643a2.877 2.877 0 0 1 4.069 0M15 9h.01";
    private const string MailIcon = "M3 7a2 2 0 0 1 2-2h14a2 2 0 0 1 2 2v10a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2zm0 0l9 6l9-6";

    [Inject] private ILicenseStatusMonitor License { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Web portal · VelriNor")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenComponent<PageHeader>(4);
        builder.AddComponentParameter(5, "Title", "Web portal is available in Enterprise");
        builder.AddComponentParameter(6, "Subtitle", "Manage your computers from any browser with the Enterprise edition.");
        builder.CloseComponent();
        builder.AddMarkupContent(7, "\n\n");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "alert alert-info");
        builder.AddAttribute(10, "role", "status");
        builder.OpenComponent<Icon>(11);
        builder.AddComponentParameter(12, "Path", LockIcon);
        builder.CloseComponent();
        builder.AddMarkupContent(13, "\n    ");
        builder.OpenElement(14, "span");
        // Read once for the sentence below; each later use reads License.Current again.
        var current = License.Current;
        if (current != null)
        {
            // EditionText is only ever given a non-null license; with no license the alert keeps
            // just the generic sentence that follows.
            builder.AddContent(15, "This installation has the " + LicenseDisplay.EditionText(current) + ", which doesn't include the web portal. ");
        }
        builder.AddMarkupContent(16, "        Keep using the VelriNor Console on your desktop, or apply an Enterprise license to sign in here.\n    ");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n\n");

        builder.OpenComponent<EditionCards>(18);
        // Highlight and Feature are fixed strings, while Current is the present license's tier, or
        // null when there is none.
        builder.AddComponentParameter(19, "Highlight", "enterprise");
        builder.AddComponentParameter(20, "Current", License.Current?.Tier);
        builder.AddComponentParameter(21, "Feature", "web_portal");
        builder.CloseComponent();
        builder.AddMarkupContent(22, "\n\n");

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "upgrade-actions");

        builder.OpenElement(25, "a");
        builder.AddAttribute(26, "class", "btn btn-primary");
        // A relative href, resolved against the document's base address rather than the current
        // path.
        builder.AddAttribute(27, "href", "licensing");
        builder.OpenComponent<Icon>(28);
        builder.AddComponentParameter(29, "Path", KeyIcon);
        builder.CloseComponent();
        builder.AddContent(30, " Go to Licensing");
        builder.CloseElement();
        builder.AddMarkupContent(31, "\n    ");

        builder.OpenElement(32, "a");
        builder.AddAttribute(33, "class", "btn btn-secondary");
        builder.AddAttribute(34, "href", "https://vendor.example/remote-monitoring-software.html");
        // Opens the purchase page in a new tab; noopener keeps that tab from reaching this page
        // through window.opener.
        builder.AddAttribute(35, "target", "_blank");
        builder.AddAttribute(36, "rel", "noopener");
        builder.OpenComponent<Icon>(37);
        builder.AddComponentParameter(38, "Path", KeyIcon);
        builder.CloseComponent();
        builder.AddContent(39, " Buy license");
        builder.CloseElement();
        builder.AddMarkupContent(40, "\n    ");

        builder.OpenElement(41, "a");
        builder.AddAttribute(42, "class", "btn btn-secondary");
        // The mailto link and the address shown at the end both come from SupportInfo, which
        // receives the current license or null.
        builder.AddAttribute(43, "href", SupportInfo.LicenceMailto(License.Current));
        builder.OpenComponent<Icon>(44);
        builder.AddComponentParameter(45, "Path", MailIcon);
        builder.CloseComponent();
        builder.AddContent(46, " Contact sales");
        builder.CloseElement();
        builder.AddMarkupContent(47, "\n    ");

        builder.OpenElement(48, "span");
        builder.AddAttribute(49, "class", "muted");
        builder.AddContent(50, "Buy or renew: ");
        builder.AddContent(51, SupportInfo.SupportEmail(License.Current));
        builder.CloseElement();

        builder.CloseElement();
    }
}
