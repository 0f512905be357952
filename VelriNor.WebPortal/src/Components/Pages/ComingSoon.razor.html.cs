/*
 * Renders the placeholder page for a route whose screen isn't built yet. It uses the nav entry
 * that OnParametersSet matched from the current URL into _item, checks the user against that
 * entry's permission, then shows a browser title, a page header and one card. The card's
 * empty-state message depends on whether the entry carries a disabled note.
 */
using VelriNor.WebPortal.Auth;
using VelriNor.WebPortal.Components.Shared;
using VelriNor.WebPortal.Services;
using Microsoft.AspNetCore.Components;

namespace VelriNor.WebPortal.Components.Pages;

public partial class ComingSoon : global::Microsoft.AspNetCore.Components.ComponentBase
{
    #pragma warning disable 1998
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // A failed check renders only AccessDenied and returns, so no title, header or card is
        // shown. With no matched entry the permission passed is null, and how Has treats null
        // decides the outcome.
        if (!User.Has(_item?.Permission))
        {
            __builder.OpenComponent<VelriNor.WebPortal.Components.Shared.AccessDenied>(0);
            __builder.CloseComponent();
            return;
        }
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(1);
        __builder.AddAttribute(2, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            // Title falls back to "VelriNor" when no entry matched, giving the tab text "VelriNor
            // · VelriNor".
            __builder2.AddContent(3, Title);
            __builder2.AddMarkupContent(4, " · VelriNor");
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(5, "\r\n    ");
        __builder.OpenComponent<VelriNor.WebPortal.Components.Shared.PageHeader>(6);
        __builder.AddComponentParameter(7, "Title", Title);
        __builder.CloseComponent();
        __builder.AddMarkupContent(8, "\r\n    ");
        __builder.OpenElement(9, "section");
        __builder.AddAttribute(10, "class", "card");
 // Only the presence of DisabledNote is tested; its text is not shown, and the card points the
 // user to Computers instead.
 if (_item?.DisabledNote is not null) {
        __builder.OpenComponent<VelriNor.WebPortal.Components.Shared.EmptyState>(11);
        __builder.AddComponentParameter(12, "Icon", "M3 4a1 1 0 0 1 1-1h16a1 1 0 0 1 1 1v10a1 1 0 0 1-1 1H4a1 1 0 0 1-1-1zM7 20h10M9 16v4m6-4v4");
        __builder.AddComponentParameter(13, "Title", "Start a session from a computer");
        __builder.AddComponentParameter(14, "Text", "Open Computers and choose Connect to control a computer from the browser. A list of live sessions is planned.");
        __builder.CloseComponent();
 } else {
        __builder.OpenComponent<VelriNor.WebPortal.Components.Shared.EmptyState>(15);
        // The entry's own Icon is used when set; a missing entry or a null Icon falls back to the
        // fixed path.
        __builder.AddComponentParameter(16, "Icon", _item?.Icon ?? "M5 4h4a1 1 0 0 1 1 1v6a1 1 0 0 1-1 1H5a1 1 0 0 1-1-1V5a1 1 0 0 1 1-1m0 12h4a1 1 0 0 1 1 1v2a1 1 0 0 1-1 1H5a1 1 0 0 1-1-1v-2a1 1 0 0 1 1-1m10-4h4a1 1 0 0 1 1 1v6a1 1 0 0 1-1 1h-4a1 1 0 0 1-1-1v-6a1 1 0 0 1 1-1m0-8h4a1 1 0 0 1 1 1v2a1 1 0 0 1-1 1h-4a1 1 0 0 1-1-1V5a1 1 0 0 1 1-1");
        __builder.AddComponentParameter(17, "Title", "Coming soon");
        __builder.AddComponentParameter(18, "Text", "This page is part of the web portal v1 and isn't built yet. The desktop Console has it today.");
        __builder.CloseComponent();
 }
        __builder.CloseElement();
    }
    #pragma warning restore 1998
}
