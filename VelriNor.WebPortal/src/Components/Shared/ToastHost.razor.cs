/*
 * Shows the toasts held by the injected ToastService and re-renders whenever the service raises
 * Changed. Each toast gets a message span and a dismiss button that calls Dismiss with that
 * toast's id. The subscription made in OnInitialized is removed in Dispose.
 */
namespace VelriNor.WebPortal.Components.Shared;

using VelriNor.WebPortal.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

/// <summary>
/// Renders the current toasts via <c>ToastService</c>; place it once in the app shell. Operator
/// messages are passed as ordinary text, so they are escaped by default and cannot inject markup.
/// </summary>
public class ToastHost : ComponentBase, IDisposable
{
    [Inject] private ToastService Toasts { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "toast-host");
        builder.AddAttribute(2, "role", "status");
        // A polite live region lets screen readers announce new toasts without interrupting the
        // user.
        builder.AddAttribute(3, "aria-live", "polite");
        foreach (var toast in Toasts.Toasts)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "toast toast-" + toast.Kind.ToString().ToLowerInvariant());
            // Keying by Id lets the diff match each toast's element across renders when an earlier
            // toast is dismissed, instead of pairing elements by position.
            builder.SetKey(toast.Id);

            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "toast-message");
            builder.AddContent(8, toast.Message);
            builder.CloseElement();
            builder.AddMarkupContent(9, "\n");

            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "type", "button");
            builder.AddAttribute(12, "class", "btn btn-ghost btn-icon btn-sm");
            builder.AddAttribute(13, "aria-label", "Dismiss notification");
            // The lambda captures this iteration's toast, so each button dismisses its own toast.
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toasts.Dismiss(toast.Id)));
            builder.OpenComponent<Icon>(15);
            builder.AddComponentParameter(16, "Path", "M18 6L6 18M6 6l12 12");
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
    }

    protected override void OnInitialized() => Toasts.Changed += OnChanged;

    /// <summary>
    /// Changed may be raised outside the renderer's context, so InvokeAsync dispatches
    /// StateHasChanged onto it.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Without this, the service's event would keep a reference to this component after it is
    /// disposed.
    /// </summary>
    public void Dispose() => Toasts.Changed -= OnChanged;
}
