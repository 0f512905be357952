using System.Reflection;
using VelriNor.Console.Services;
using VelriNor.WebPortal.Auth;
using VelriNor.WebPortal.Components.Layout;
using VelriNor.WebPortal.Components.Pages;
using VelriNor.WebPortal.Components.Shared;
using VelriNor.WebPortal.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace VelriNor.WebPortal.Components;

/// <summary>Decides, per page, whether the operator may be shown it.</summary>
/// <remarks>
/// An anonymous operator is sent to sign in rather than shown an empty page to click.
/// Being signed in but unauthorized is shown a small notice instead,
/// so the rest of the navigation remains usable on the pages the operator does hold.
/// </remarks>
public class PageGuard : ComponentBase, IDisposable
{
    [Inject] private PortalUser User { get; set; } = default!;

    /// <summary>Reads the supporter license for paid-feature gates.</summary>
    [Inject] private ILicenseStatusMonitor License { get; set; } = default!;

    [Inject] private NavigationManager Navigation { get; set; } = default!;

    /// <summary>The page the router resolved, supplied by <see cref="Routes"/>.</summary>
    [Parameter, EditorRequired] public RouteData RouteData { get; set; } = default!;

    /// <remarks>
    /// The current page travels as the <c>ReturnUrl</c> query parameter, so signing in
    /// leads back to it.
    /// </remarks>
    private string LoginUrl =>
        "/account/login?ReturnUrl=" + Uri.EscapeDataString("/" + Navigation.ToBaseRelativePath(Navigation.Uri));

    /// <remarks>Whether the page itself opted out of authorization.</remarks>
    private bool _anonymous;

    /// <remarks>The permission the page requires, if any.</remarks>
    private string? _permission;

    /// <remarks>True while the licence is read, so no page starts before its gate is known.</remarks>
    private bool _readingLicense;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_anonymous)
        {
            // The sign-in page has no menu to show a warning against, and no session to
            // check a licence with.
            builder.OpenComponent<RouteView>(0);
            builder.AddComponentParameter(1, nameof(RouteView.RouteData), RouteData);
            builder.AddComponentParameter(2, nameof(RouteView.DefaultLayout), typeof(AuthLayout));
            builder.CloseComponent();
        }
        else if (!User.IsSignedIn)
        {
            builder.OpenComponent<RedirectTo>(3);
            builder.AddComponentParameter(4, nameof(RedirectTo.Url), LoginUrl);
            builder.CloseComponent();
        }
        else if (User.MustChangePassword && RouteData.PageType != typeof(ChangePassword))
        {
            // An initial password gets no further until it is replaced.
            builder.OpenComponent<RedirectTo>(5);
            builder.AddComponentParameter(6, nameof(RedirectTo.Url), "/account/change-password");
            builder.CloseComponent();
        }
        else if (_readingLicense)
        {
            // Nothing yet: a page started now would be torn down by its gate mid-load.
        }
        else if (LicenseGate.Evaluate(License.Current, RouteData.PageType, Navigation.ToBaseRelativePath(Navigation.Uri)) is var (gate, feature) && gate != LicenseGateKind.Open)
        {
            // A feature outside the supporter's tier (or past expiry) is blocked by the licence.
            // Each gate names its own prompt.
            builder.OpenComponent<LayoutView>(7);
            builder.AddComponentParameter(8, nameof(LayoutView.Layout), typeof(MainLayout));
            builder.AddAttribute(9, nameof(LayoutView.ChildContent), (RenderFragment)(content =>
            {
                switch (gate)
                {
                    case LicenseGateKind.WebPortalNotIncluded:
                        content.OpenComponent<WebPortalUpsell>(10);
                        content.CloseComponent();
                        break;
                    case LicenseGateKind.Expired:
                        content.OpenComponent<LicenseExpiredNotice>(11);
                        content.CloseComponent();
                        break;
                    default:
                        content.OpenComponent<UpgradeExplainer>(12);
                        content.AddComponentParameter(13, nameof(UpgradeExplainer.Feature), feature);
                        content.CloseComponent();
                        break;
                }
            }));
            builder.CloseComponent();
        }
        else if (!User.Has(_permission))
        {
            // Rendered in the main layout so the menu stays usable. Notice, not redirect.
            builder.OpenComponent<LayoutView>(14);
            builder.AddComponentParameter(15, nameof(LayoutView.Layout), typeof(MainLayout));
            builder.AddAttribute(16, nameof(LayoutView.ChildContent), (RenderFragment)(content =>
            {
                content.OpenComponent<AccessDenied>(17);
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<RouteView>(18);
            builder.AddComponentParameter(19, nameof(RouteView.RouteData), RouteData);
            builder.AddComponentParameter(20, nameof(RouteView.DefaultLayout), typeof(MainLayout));
            builder.CloseComponent();
        }
    }

    protected override void OnInitialized() => License.Changed += OnLicenseChanged;

    /// <inheritdoc />
    protected override async Task OnParametersSetAsync()
    {
        _anonymous = RouteData.PageType.IsDefined(typeof(AllowAnonymousAttribute), inherit: true);
        _permission = RouteData.PageType.GetCustomAttribute<RequirePermissionAttribute>()?.Permission;

        // Resolved up front rather than inside BuildRenderTree, where blocking on the task
        // could stall the synchronization context. Skipped for the sign-in page and for a
        // must-change-password account, which never see content a licence could gate.
        if (_anonymous || !User.IsSignedIn || User.MustChangePassword)
            return;

        _readingLicense = true;
        try { await License.GetAsync(TimeSpan.FromMinutes(1)); }
        catch { /* treat as unlicensed: the gate shows its upgrade prompt */ }
        finally { _readingLicense = false; }
    }

    /// <summary>Re-evaluates the gate when a poll, or a successful activation on this page, updates the cached license.</summary>
    private void OnLicenseChanged() => _ = InvokeAsync(StateHasChanged);

    public void Dispose() => License.Changed -= OnLicenseChanged;
}
