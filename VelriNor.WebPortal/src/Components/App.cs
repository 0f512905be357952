/*
 * Writes the whole HTML document by hand with a RenderTreeBuilder: the doctype, the html element,
 * a head with metadata, stylesheet, icons and head outlet, and a body with the router, connection
 * notices and scripts. The UI preferences are read from the request cookies in OnInitialized,
 * before the first render. They then feed both the root element's theme and the Routes component.
 * PageRenderMode gives HeadOutlet and Routes the same mode: interactive server normally, or none
 * when the request's endpoint does not accept interactive routing. Each static file URL is looked
 * up through Assets rather than written as a literal path.
 */
using VelriNor.WebPortal.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;

namespace VelriNor.WebPortal.Components;

/// <summary>
/// The root component of every portal page.
/// The document is rendered statically to bootstrap the interactive Blazor Server connection,
/// so the stylesheet, the pages and the connection scripts all come from the same origin.
/// </summary>
public class App : ComponentBase
{
    /// <summary>
    /// Holds the default preferences so the field has a value before OnInitialized replaces it with
    /// the cookie-based ones.
    /// </summary>
    private UiPreferences _preferences = UiPreferences.Default;

    /// <summary>The render mode to hand to Blazor, or none at all for a page that opted out of interactive routing.</summary>
    private IComponentRenderMode? PageRenderMode =>
        HttpContext.AcceptsInteractiveRouting() ? RenderMode.InteractiveServer : null;

    /// <summary>The request's context.</summary>
    [CascadingParameter]
    private HttpContext HttpContext { get; set; } = default!;

    /// <summary>
    /// App is given no render mode of its own, so it renders during the HTTP request, where the
    /// cascading HttpContext and its cookies are available.
    /// </summary>
    protected override void OnInitialized() =>
        _preferences = UiPreferences.FromCookies(HttpContext.Request.Cookies);

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position and each call has its own, so the
        // renderer can match nodes between renders; a new node needs a new, unused number.
        builder.AddMarkupContent(0, "<!DOCTYPE html>\n");
        builder.OpenElement(1, "html");
        builder.AddAttribute(2, "lang", "en");
        // The theme is set on the root element in the first response, so it applies before any
        // script runs.
        builder.AddAttribute(3, "data-theme", _preferences.Theme);

        // Document head: metadata, the stylesheet, the icons and the head outlet.
        builder.OpenElement(4, "head");
        // The base href of "/" makes relative URLs resolve from the site root, which Blazor's
        // routing relies on.
        builder.AddMarkupContent(5, "<meta charset=\"utf-8\">\n    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">\n    <meta name=\"color-scheme\" content=\"dark light\">\n    <base href=\"/\">\n    ");

        builder.OpenElement(6, "link");
        builder.AddAttribute(7, "rel", "stylesheet");
        builder.AddAttribute(8, "href", Assets["_content/VelriNor.WebPortal/css/app.css"]);
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n    ");

        builder.OpenElement(10, "link");
        builder.AddAttribute(11, "rel", "icon");
        builder.AddAttribute(12, "type", "image/png");
        builder.AddAttribute(13, "sizes", "32x32");
        builder.AddAttribute(14, "href", Assets["_content/VelriNor.WebPortal/brand/favicon-32.png"]);
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n    ");

        builder.OpenElement(16, "link");
        builder.AddAttribute(17, "rel", "icon");
        builder.AddAttribute(18, "href", Assets["_content/VelriNor.WebPortal/favicon.ico"]);
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n    ");

        builder.OpenElement(20, "link");
        builder.AddAttribute(21, "rel", "apple-touch-icon");
        builder.AddAttribute(22, "href", Assets["_content/VelriNor.WebPortal/brand/apple-touch-icon.png"]);
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n    ");

        // HeadOutlet and Routes receive the same mode, so head content set by a page runs in the
        // same mode as the page itself.
        builder.OpenComponent<HeadOutlet>(24);
        builder.AddComponentRenderMode(PageRenderMode);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n");

        // Document body: the router, the connection notices and the scripts.
        builder.OpenElement(26, "body");
        builder.OpenComponent<Routes>(27);
        builder.AddComponentParameter(28, nameof(Routes.Preferences), _preferences);
        builder.AddComponentRenderMode(PageRenderMode);
        builder.CloseComponent();
        builder.AddMarkupContent(29, "\n\n    ");
        // The Blazor script looks up this element by its id to show the state of a lost or
        // rejected connection.
        builder.AddMarkupContent(30, "<div id=\"components-reconnect-modal\" class=\"reconnect\" role=\"alertdialog\" aria-live=\"assertive\" aria-label=\"Connection status\"><div class=\"reconnect-card card\"><p class=\"reconnect-show\">Connection lost. Reconnecting…</p>\n            <p class=\"reconnect-failed\">Couldn't reconnect. <a href>Reload the page</a></p>\n            <p class=\"reconnect-rejected\">This session has ended. <a href>Reload the page</a></p></div></div>\n    ");
        // The framework reveals this element by its id when an unhandled error occurs.
        builder.AddMarkupContent(31, "<div id=\"blazor-error-ui\" role=\"alert\">\n        Something went wrong. <a href class=\"reload\">Reload</a></div>\n\n    ");

        builder.OpenElement(32, "script");
        builder.AddAttribute(33, "src", Assets["_content/VelriNor.WebPortal/js/portal.js"]);
        builder.CloseElement();
        builder.AddMarkupContent(34, "\n    ");

        builder.OpenElement(35, "script");
        // The Blazor script comes after the notice elements, so they already exist in the document
        // when it starts.
        builder.AddAttribute(36, "src", Assets["_framework/blazor.web.js"]);
        builder.CloseElement();

        // Closes body, then html, matching the two open elements.
        builder.CloseElement();
        builder.CloseElement();
    }
}
