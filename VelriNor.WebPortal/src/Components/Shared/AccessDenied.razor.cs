using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace VelriNor.WebPortal.Components.Shared;

/// <summary>
/// Shown on a page the signed-in role has no permission for, swapping the page for
/// an access-denied state in the same visual language as <see cref="EmptyState"/>.
/// </summary>
public class AccessDenied : ComponentBase
{
    private const string LockIcon = "M5 13a2 2 0 0 1 2-2h10a2 2 0 0 1 2 2v6a2 2 0 0 1-2 2H7a2 2 0 0 1-2-2zM11 16a1 1 0 1 0 2 0a1 1 0 1 0-2 0M8 11V7a4 4 0 1 1 8 0v4";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // PageTitle replaces the browser tab title while this component is shown, so the denial is
        // visible there too.
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "No access · VelriNor")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n");
        // No layout or header of its own; it fills whatever region hosts it.
        builder.OpenComponent<EmptyState>(4);
        builder.AddComponentParameter(5, "Icon", LockIcon);
        builder.AddComponentParameter(6, "Title", "You don't have access to this page");
        builder.AddComponentParameter(7, "Text", "Ask an administrator to grant your role the permission it needs.");
        builder.CloseComponent();
    }
}
