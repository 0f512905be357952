/*
 * Lays out the signed-in shell: a sidebar with the navigation menu and a collapse toggle, a scrim
 * for the off-canvas drawer, a top bar, the licence banner, the routed page body and a toast host.
 * Sidebar collapse starts from the cascaded UI preferences and is passed to a JavaScript call on
 * each toggle, while drawer state lives only in this component. After the first interactive
 * render, the current user's organization name is fetched for the top bar. Session changes and
 * token expiry share one handler, which sends an unauthenticated circuit to the login page once.
 */
using System.Diagnostics.CodeAnalysis;
using VelriNor.Console.Services;
using Grpc.Core;
using VelriNor.WebPortal.Components.Shared;
using VelriNor.WebPortal.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace VelriNor.WebPortal.Components.Layout;

/// <summary>
/// The signed-in console chrome: a collapsible sidebar, a top bar with the
/// licence banner, and the page content.
/// </summary>
public class MainLayout : LayoutComponentBase, IDisposable
{
    /// <summary>
    /// Starts from the cascaded preference and is flipped by the collapse button; it drives the
    /// shell's is-collapsed class, the button label and the icon.
    /// </summary>
    bool _collapsed;
    /// <summary>
    /// Drawer visibility; opened from the top bar and closed by the scrim or by any navigation from
    /// the menu.
    /// </summary>
    bool _drawerOpen;

    /// <summary>
    /// Set once a redirect to sign-in has been queued, so a second session event does not navigate
    /// again.
    /// </summary>
    bool _redirecting;

    /// <summary>
    /// Null until the user lookup succeeds; the top bar receives it either way.
    /// </summary>
    string? _organization;

    [Inject] IUserClient Users { get; set; } = default!;
    [Inject] IJSRuntime JS { get; set; } = default!;
    [Inject] NavigationManager Navigation { get; set; } = default!;
    [Inject] IAuthTokenManager Tokens { get; set; } = default!;
    [Inject] ISessionState Session { get; set; } = default!;

    /// <summary>
    /// May be absent, in which case the sidebar starts expanded.
    /// </summary>
    [CascadingParameter] UiPreferences? Preferences { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<a class=\"skip-link\" href=\"#main\">Skip to content</a>\n");

        builder.OpenElement(1, "div");
        // Both flags map to classes on the outer shell; with _collapsed true and the drawer
        // closed, the class is "shell is-collapsed ".
        builder.AddAttribute(2, "class", "shell " + (_collapsed ? "is-collapsed" : null) + " " + (_drawerOpen ? "drawer-open" : null));

        builder.OpenElement(3, "aside");
        builder.AddAttribute(4, "class", "sidebar");
        builder.AddAttribute(5, "id", "sidebar");
        builder.AddAttribute(6, "aria-label", "Primary");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "sidebar-brand");
        builder.OpenComponent<BrandMark>(9);
        builder.CloseComponent();
        builder.AddMarkupContent(10, "\n");
        builder.AddMarkupContent(11, "<span class=\"sidebar-brand-name\">VelriNor<small>Web portal</small></span>");
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n");
        builder.OpenComponent<NavMenu>(13);
        // Choosing a menu entry closes the drawer so it does not stay open over the new page.
        builder.AddComponentParameter(14, "OnNavigate", EventCallback.Factory.Create(this, CloseDrawer));
        builder.CloseComponent();
        builder.AddMarkupContent(15, "\n");
        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "type", "button");
        builder.AddAttribute(18, "class", "sidebar-collapse btn btn-ghost");
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleCollapsedAsync));
        builder.AddAttribute(20, "aria-label", _collapsed ? "Expand sidebar" : "Collapse sidebar");
        builder.AddAttribute(21, "aria-pressed", _collapsed ? "true" : "false");
        builder.OpenComponent<Icon>(22);
        // The icon path switches with _collapsed, in step with the label and aria-pressed above.
        builder.AddComponentParameter(23, "Path", _collapsed ? "m7 7l5 5l-5 5m6-10l5 5l-5 5" : "m11 7l-5 5l5 5m6-10l-5 5l5 5");
        builder.CloseComponent();
        builder.AddMarkupContent(24, "\n");
        builder.AddMarkupContent(25, "<span class=\"nav-label\">Collapse</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n");

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "drawer-scrim");
        builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDrawer));
        builder.AddAttribute(30, "aria-hidden", "true");
        builder.CloseElement();
        builder.AddMarkupContent(31, "\n\n");

        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "main");
        builder.OpenComponent<TopBar>(34);
        builder.AddComponentParameter(35, "DrawerOpen", _drawerOpen);
        builder.AddComponentParameter(36, "OnToggleDrawer", EventCallback.Factory.Create(this, ToggleDrawer));
        builder.AddComponentParameter(47, "Organization", _organization);
        builder.CloseComponent();
        builder.AddMarkupContent(37, "\n");
        builder.OpenComponent<LicenseBanner>(38);
        builder.CloseComponent();
        builder.AddMarkupContent(39, "\n");
        builder.OpenElement(40, "main");
        builder.AddAttribute(41, "id", "main");
        builder.AddAttribute(42, "class", "content");
        // tabindex -1 lets the skip link at the top move focus to main without adding main to the
        // tab order.
        builder.AddAttribute(43, "tabindex", "-1");
        builder.AddContent(44, Body);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(45, "\n");
        builder.OpenComponent<ToastHost>(46);
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // Read once at initialisation; later toggles change only the local field and the value
        // sent to the page script.
        _collapsed = Preferences?.SidebarCollapsed ?? false;
        Session.Changed += OnSessionChanged;
        // Both events share one handler, which acts only once the session is no longer
        // authenticated.
        Tokens.SessionExpired += OnSessionChanged;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs once, and only in an interactive render, so prerendering makes no user call.
        if (!firstRender || !RendererInfo.IsInteractive)
        {
            return;
        }

        try
        {
            var user = await Users.GetCurrentUserAsync(default);
            _organization = user.OrganizationName;
            // State changed after a render does not re-render by itself, so the top bar gets the
            // name only through this call.
            StateHasChanged();
        }
        catch (RpcException)
        {
            // Leave the organization blank rather than breaking the layout.
        }
    }

    /// <summary>
    /// Flips the local state first so the re-render after the click shows the change, then passes
    /// the new value to the page script.
    /// </summary>
    async Task ToggleCollapsedAsync()
    {
        _collapsed = !_collapsed;
        await JS.InvokeVoidAsync("bradanexPortal.setSidebarCollapsed", _collapsed);
    }

    /// <summary>
    /// Opens or closes the off-canvas sidebar; the scrim or a navigation
    /// closes it again.
    /// </summary>
    void ToggleDrawer() => _drawerOpen = !_drawerOpen;

    void CloseDrawer() => _drawerOpen = false;

    /// <summary>
    /// Sends a circuit whose session ended to the sign-in page with a
    /// full-page load.
    /// </summary>
    void OnSessionChanged()
    {
        // Nothing happens while the session is still authenticated, or after the other event has
        // already queued a redirect.
        if (Session.IsAuthenticated || _redirecting)
        {
            return;
        }

        _redirecting = true;
        // InvokeAsync puts the navigation on the component's dispatcher, since the events may be
        // raised outside it; forceLoad makes the browser load the login page rather than routing
        // within the circuit.
        InvokeAsync(() => Navigation.NavigateTo("/account/login", forceLoad: true));
    }

    public void Dispose()
    {
        // Unsubscribing both events stops the shared services from calling into a disposed layout.
        Session.Changed -= OnSessionChanged;
        Tokens.SessionExpired -= OnSessionChanged;
    }
}
