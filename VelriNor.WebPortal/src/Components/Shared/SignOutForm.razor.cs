namespace VelriNor.WebPortal.Components.Shared;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;

/// <summary>
/// A real POST form, carrying an antiforgery token, to the “/account/logout” cookie-auth endpoint.
/// Sign-out sets and clears cookies, which are only writable from a response, so the browser's
/// native form post is the correct mechanism, not a workaround.
/// </summary>
public class SignOutForm : ComponentBase
{
    /// <summary>Extra CSS classes applied to the wrapping form element.</summary>
    [Parameter] public string? Class { get; set; }

    /// <summary>The submit button's body (for example an “Icon” plus “Sign out” label).</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>Button style classes. Defaults to a ghost button.</summary>
    [Parameter] public string ButtonClass { get; set; } = "btn btn-ghost";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "form");
        builder.AddAttribute(1, "method", "post");
        builder.AddAttribute(2, "action", "/account/logout");
        // A null Class leaves the attribute off, because Blazor omits null attribute values.
        builder.AddAttribute(3, "class", Class);
        // The token is rendered inside the form so it is posted together with the sign-out
        // request.
        builder.OpenComponent<AntiforgeryToken>(4);
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\n");
        builder.OpenElement(6, "button");
        // No click handler is attached; the browser's native form submission does the work, so the
        // response can set and clear cookies.
        builder.AddAttribute(7, "type", "submit");
        builder.AddAttribute(8, "class", ButtonClass);
        builder.AddContent(9, ChildContent);
        builder.CloseElement();
        builder.CloseElement();
    }
}
