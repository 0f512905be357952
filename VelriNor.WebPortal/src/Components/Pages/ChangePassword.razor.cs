/*
 * Renders the password-change page as a statically rendered form that posts back to itself and
 * binds the posted fields into Input. A valid submission sends the current and new password to the
 * user service. The data-annotation rules on the input class decide validity. A refused or failed
 * call re-renders the page with an alert and empty fields, while success forces a full reload of
 * the root. The injected PortalUser's forced-change flag switches the subtitle and removes the
 * link back to the portal.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using VelriNor.WebPortal.Auth;
using VelriNor.WebPortal.Components.Layout;
using VelriNor.WebPortal.Components.Shared;
using Grpc.Core;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace VelriNor.WebPortal.Components.Pages;

/// <summary>Choosing a new password — for any user (voluntarily), and the destination for a forced rotation after an administrator reset.</summary>
[Route("/account/change-password")]
[Layout(typeof(AuthLayout))]
[ExcludeFromInteractiveRouting]
public class ChangePassword : ComponentBase
{
    private const string WarningPath =
        "M12 9v4m-1.637-9.409L2.257 17.125a1.914 1.914 0 0 0 1.636 2.871h16.214a1.914 1.914 0 0 0 1.636-2.87L13.637 3.59a1.914 1.914 0 0 0-3.274 0M12 16h.01";

    /// <summary>
    /// Message for the alert above the form. It is set only when the service call throws
    /// RpcException, and it is null on a first visit, so no alert shows then.
    /// </summary>
    private string? _error;

    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private PortalUser User { get; set; } = null!;
    [Inject] private VelriNor.Console.Services.IUserClient Users { get; set; } = null!;

    /// <summary>
    /// Filled from the posted form named change-password. On a plain request without a post it
    /// keeps this all-empty instance.
    /// </summary>
    [SupplyParameterFromForm] private ChangePasswordInput Input { get; set; } = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddMarkupContent(2, "Change password · VelriNor")));
        builder.CloseComponent();

        builder.AddMarkupContent(4, "<h1 class=\"auth-title\">Change password</h1>");

        // A forced rotation replaces the signed-in line with an explanation, since the user cannot
        // continue until the password changes.
        if (User.MustChangePassword)
        {
            builder.AddMarkupContent(5,
                "<p class=\"auth-subtitle\">An administrator reset your password. Choose a new one to continue.</p>");
        }
        else
        {
            builder.OpenElement(6, "p");
            builder.AddAttribute(7, "class", "auth-subtitle");
            builder.AddContent(8, "Signed in as ");
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "mono");
            builder.AddContent(11, User.Email);
            builder.CloseElement();
            builder.AddContent(12, ".");
            builder.CloseElement();
        }

        if (_error is not null)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "alert alert-danger");
            builder.AddAttribute(15, "role", "alert");
            builder.OpenComponent<Icon>(16);
            builder.AddComponentParameter(17, "Path", WarningPath);
            builder.CloseComponent();
            builder.OpenElement(19, "span");
            builder.AddContent(20, _error);
            builder.CloseElement();
            builder.CloseElement();
        }

        // OnValidSubmit runs only after DataAnnotationsValidator accepts all three fields, so
        // ChangeAsync can rely on non-empty values and a matching confirmation. OnInvalidSubmit
        // wipes the fields so the re-rendered inputs carry no typed passwords in their value
        // attributes.
        builder.OpenComponent<EditForm>(21);
        builder.AddComponentParameter(22, "Model", Input);
        builder.AddComponentParameter(23, "method", "post");
        builder.AddComponentParameter(24, "OnValidSubmit",
            EventCallback.Factory.Create<EditContext>(this, new Func<Task>(ChangeAsync)));
        builder.AddComponentParameter(25, "OnInvalidSubmit",
            EventCallback.Factory.Create<EditContext>(this, new Action(ClearPasswords)));
        builder.AddComponentParameter(26, "FormName", "change-password");
        builder.AddComponentParameter(27, "class", "form-stack");
        builder.AddComponentParameter(28, "novalidate", true);
        builder.AddAttribute(29, "ChildContent", (RenderFragment<EditContext>)(_ => form =>
        {
            form.OpenComponent<DataAnnotationsValidator>(30);
            form.CloseComponent();

            // Hidden user name so password managers pair the new password with the account.
            form.OpenElement(32, "input");
            form.AddAttribute(33, "type", "text");
            form.AddAttribute(34, "class", "sr-only");
            form.AddAttribute(35, "autocomplete", "username");
            form.AddAttribute(36, "value", User.Email);
            form.AddAttribute(37, "readonly");
            form.AddAttribute(38, "tabindex", "-1");
            form.AddAttribute(39, "aria-hidden", "true");
            form.CloseElement();

            // The three fields start at 41, 56 and 71, and each takes 41–53, 56–68 and 71–83 in
            // turn. The blocks never overlap, and the button's 86 stays clear of the last one.
            AddPasswordField(form, 41, "current", "Current password", "current-password",
                Input.CurrentPassword, value => Input.CurrentPassword = value, () => Input.CurrentPassword);
            AddPasswordField(form, 56, "new", "New password", "new-password",
                Input.NewPassword, value => Input.NewPassword = value, () => Input.NewPassword);
            AddPasswordField(form, 71, "confirm", "Confirm new password", "new-password",
                Input.ConfirmPassword, value => Input.ConfirmPassword = value, () => Input.ConfirmPassword);

            form.AddMarkupContent(86,
                "<button type=\"submit\" class=\"btn btn-primary btn-block\">Change password</button>");
        }));
        builder.CloseComponent();

        builder.OpenElement(88, "div");
        builder.AddAttribute(89, "class", "auth-actions");
        // With a forced change pending the link back is left out, so signing out is the only other
        // way off this page.
        if (!User.MustChangePassword)
        {
            builder.AddMarkupContent(90, "<a class=\"btn btn-ghost\" href=\"/\">Back to the portal</a>");
        }
        builder.OpenComponent<SignOutForm>(91);
        builder.AddAttribute(92, "ChildContent", (RenderFragment)(signOut => signOut.AddContent(93, "Sign out")));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>One labelled password input with its validation message; uses 13 sequence numbers from <paramref name="seq"/>.</summary>
    private void AddPasswordField(RenderTreeBuilder form, int seq, string id, string label, string autocomplete,
        string value, Action<string> setValue, Expression<Func<string>> expression)
    {
        form.OpenElement(seq, "div");
        form.AddAttribute(seq + 1, "class", "field");
        form.AddMarkupContent(seq + 2, $"<label for=\"{id}\">{label}</label>");

        form.OpenComponent<InputText>(seq + 3);
        form.AddComponentParameter(seq + 4, "id", id);
        form.AddComponentParameter(seq + 5, "type", "password");
        form.AddComponentParameter(seq + 6, "class", "input");
        form.AddComponentParameter(seq + 7, "autocomplete", autocomplete);
        form.AddComponentParameter(seq + 8, "Value", value);
        form.AddComponentParameter(seq + 9, "ValueChanged", EventCallback.Factory.Create(this, setValue));
        // ValueExpression lets the EditContext identify which model property this input edits. The
        // ValidationMessage below uses the same expression to show only that property's errors.
        form.AddComponentParameter(seq + 10, "ValueExpression", expression);
        form.CloseComponent();

        form.OpenComponent<ValidationMessage<string>>(seq + 11);
        form.AddComponentParameter(seq + 12, "For", expression);
        form.CloseComponent();

        form.CloseElement();
    }

    private async Task ChangeAsync()
    {
        try
        {
            // ConfirmPassword is never sent; it exists only for the Compare rule. A thrown
            // RpcException skips the navigation below.
            await Users.ChangePasswordAsync(Input.CurrentPassword, Input.NewPassword);
        }
        catch (RpcException ex)
        {
            // For a refused change the policy's own wording is the right message.
            _error = ex.StatusCode is StatusCode.InvalidArgument
                or StatusCode.PermissionDenied or StatusCode.FailedPrecondition
                ? ex.Status.Detail
                : "Couldn't change the password right now. Try again in a moment.";
            // Clearing after any failure means the user retypes all three fields, including the
            // current password, before the next attempt.
            ClearPasswords();
            return;
        }

        // Full navigation — the forced gate must re-evaluate against a fresh session.
        Navigation.NavigateTo("/", forceLoad: true);
    }

    /// <summary>
    /// The chained assignment runs right to left, so all three fields end as string.Empty. It is
    /// used both after a failed call and for a submit that fails validation.
    /// </summary>
    private void ClearPasswords() => Input.NewPassword = Input.ConfirmPassword = Input.CurrentPassword = string.Empty;

    /// <summary>
    /// Bound form model. Each Required message appears beside its field. Compare puts an error on
    /// ConfirmPassword whenever it differs from NewPassword, for example "abc" against "abd".
    /// </summary>
    private sealed class ChangePasswordInput
    {
        [Required(ErrorMessage = "Enter your current password.")]
        public string CurrentPassword { get; set; } = string.Empty;

        [Required(ErrorMessage = "Enter a new password.")]
        public string NewPassword { get; set; } = string.Empty;

        [Required(ErrorMessage = "Confirm the new password.")]
        [Compare(nameof(NewPassword), ErrorMessage = "The new passwords don't match.")]
        public string ConfirmPassword { get; set; } = string.Empty;
    }
}
