/*
 * Wraps the app's router in a cascading UiPreferences value so every routed page and layout below
 * can receive it. A URL matching a routable component in this assembly renders PageGuard and
 * FocusOnNavigate with the same RouteData. An unmatched URL renders an EmptyState inside
 * MainLayout. Sequence numbers run 0 to 20 across the three builders and must stay constant per
 * call site so diffing can match frames between renders.
 */
using VelriNor.WebPortal.Components.Layout;
using VelriNor.WebPortal.Components.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace VelriNor.WebPortal.Components;

/// <summary>
/// The app router: resolves the current URL to a page, falls back to a friendly
/// not-found state, and hands the preference store down to every component.
/// </summary>
public class Routes : ComponentBase
{
    private const string SearchIcon = "M3 10a7 7 0 1 0 14 0a7 7 0 1 0-14 0m18 11l-6-6";

    /// <summary>
    /// Starts at UiPreferences.Default, so a value is cascaded even when the host passes none.
    /// </summary>
    [Parameter]
    public Services.UiPreferences Preferences { get; set; } = Services.UiPreferences.Default;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CascadingValue<Services.UiPreferences>>(0);
        builder.AddComponentParameter(1, "Value", Preferences);
        // IsFixed true tells the cascade not to track changes, so assigning a new Preferences
        // after the first render does not re-render its consumers.
        builder.AddComponentParameter(2, "IsFixed", true);
        // The cast gives the method group a delegate type; AddComponentParameter takes object, so
        // without it the call would not compile.
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)RenderRouter);
        builder.CloseComponent();
    }

    private void RenderRouter(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Router>(4);
        builder.AddComponentParameter(5, "AppAssembly", typeof(Routes).Assembly);
        builder.AddComponentParameter(6, "Found", (RenderFragment<RouteData>)(routeData => found =>
        {
            found.OpenComponent<PageGuard>(7);
            found.AddComponentParameter(8, "RouteData", routeData);
            found.CloseComponent();
            found.AddMarkupContent(9, "\n            ");
            found.OpenComponent<FocusOnNavigate>(10);
            found.AddComponentParameter(11, "RouteData", routeData);
            // After each navigation, focus moves to the first h1 on the new page.
            found.AddComponentParameter(12, "Selector", "h1");
            found.CloseComponent();
        }));
        builder.AddComponentParameter(13, "NotFound", (RenderFragment)RenderNotFound);
        builder.CloseComponent();
    }

    private static void RenderNotFound(RenderTreeBuilder builder)
    {
        // LayoutView applies MainLayout directly, since an unmatched URL has no page to supply a
        // layout.
        builder.OpenComponent<LayoutView>(14);
        builder.AddComponentParameter(15, "Layout", typeof(MainLayout));
        builder.AddComponentParameter(16, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<EmptyState>(17);
            content.AddComponentParameter(18, "Icon", SearchIcon);
            content.AddComponentParameter(19, "Title", "Page not found");
            content.AddComponentParameter(20, "Text", "There is nothing at this address.");
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
