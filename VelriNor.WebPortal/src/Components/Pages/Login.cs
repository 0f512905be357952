/*
 * Renders the operator sign-in page on the server as a plain POST form, with no interactive
 * circuit, and handles its submission. On a GET in the Development environment, OnInitialized can
 * prefill the form from configuration. On a POST, the form-bound Input is validated against
 * LoginInput's attributes: valid input goes to SignInAsync and invalid input goes to
 * ClearPassword. SignInAsync either records an error in _error and _rateLimited, which
 * BuildRenderTree reads when it redraws the page as an alert, or redirects away with a full page
 * load.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Threading.Tasks;
using VelriNor.WebPortal.Auth;
using VelriNor.WebPortal.Components.Layout;
using VelriNor.WebPortal.Components.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace VelriNor.WebPortal.Components.Pages;

/// <summary>The operator login page — a static-rendered <c>POST</c> form; the submit button is
/// the real gesture.</summary>
[AllowAnonymous]
[ExcludeFromInteractiveRouting]
[Layout(typeof(AuthLayout))]
[Route("/account/login")]
public class Login : ComponentBase
{
    private const string LockIconPath =
        "M5 13a2 2 0 0 1 2-2h10a2 2 0 0 1 2 2v6a2 2 0 0 1-2 2H7a2 2 0 0 1-2-2zM11 16a1 1 0 1 0 2 0a1 1 0 1 0-2 0M8 11V7a4 4 0 1 1 8 0v4";
    private const string WarningIconPath =
        "M12 9v4m-1.637-9.409L2.257 17.125a1.914 1.914 0 0 0 1.636 2.871h16.214a1.914 1.914 0 0 0 1.636-2.87L13.637 3.59a1.914 1.914 0 0 0-3.274 0M12 16h.01";
    private const string UserIconPath =
        "M3 12a9 9 0 1 0 18 0a9 9 0 1 0-18 0M9 10a3 3 0 1 0 6 0a3 3 0 1 0-6 0m-2.832 8.849A4 4 0 0 1 10 16h4a4 4 0 0 1 3.834 2.855";

    /// <summary>
    /// Supplied only under static server rendering, which ExcludeFromInteractiveRouting keeps in
    /// force; the null-forgiving uses below depend on that.
    /// </summary>
    [CascadingParameter]
    private HttpContext? HttpContext { get; set; }

    [SupplyParameterFromQuery]
    private string? ReturnUrl { get; set; }

    /// <summary>
    /// Filled from the posted "login" form on POST; on GET it stays a fresh empty instance.
    /// </summary>
    [SupplyParameterFromForm]
    private LoginInput Input { get; set; } = new();

    /// <summary>
    /// Null means no alert is rendered; SignInAsync sets it from a failed result, so it lives for a
    /// single response.
    /// </summary>
    private string? _error;
    private bool _rateLimited;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals so the renderer can diff consistently; each must
        // stay unique and in increasing order within its builder.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddMarkupContent(2, "Sign in · VelriNor")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, "<h1 class=\"auth-title\" tabindex=\"-1\">Welcome back</h1>\n");
        builder.AddMarkupContent(5, "<p class=\"auth-subtitle\">Sign in with your VelriNor operator account.</p>");

        if (_error != null)
        {
            builder.OpenElement(6, "div");
            // For a rate-limited failure the class becomes "alert alert-warning" with the lock
            // icon; any other failure gets "alert alert-danger" with the warning icon.
            builder.AddAttribute(7, "class", "alert " + (_rateLimited ? "alert-warning" : "alert-danger"));
            builder.AddAttribute(8, "role", "alert");
            builder.OpenComponent<Icon>(9);
            builder.AddComponentParameter(10, "Path", _rateLimited ? LockIconPath : WarningIconPath);
            builder.CloseComponent();
            builder.AddMarkupContent(11, "\n        ");
            builder.OpenElement(12, "span");
            builder.AddContent(13, _error);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Unmatched parameters such as method, class and novalidate are passed through to the
        // rendered form element; novalidate suppresses browser checks so the DataAnnotations
        // messages show instead.
        builder.OpenComponent<EditForm>(14);
        builder.AddComponentParameter(15, "Model", Input);
        builder.AddComponentParameter(16, "method", "post");
        builder.AddComponentParameter(17, "OnValidSubmit",
            EventCallback.Factory.Create<EditContext>(this, SignInAsync));
        builder.AddComponentParameter(18, "OnInvalidSubmit",
            EventCallback.Factory.Create<EditContext>(this, ClearPassword));
        // Static rendering dispatches a POST to a handler by form name, so this must stay unique
        // on the page.
        builder.AddComponentParameter(19, "FormName", "login");
        builder.AddComponentParameter(20, "class", "form-stack");
        builder.AddComponentParameter(21, "novalidate", true);
        // The EditContext argument is unused; fields bind straight to Input.
        builder.AddAttribute(22, "ChildContent", (RenderFragment<EditContext>)(context => form =>
        {
            form.OpenComponent<DataAnnotationsValidator>(23);
            form.CloseComponent();
            form.AddMarkupContent(24, "\n    ");

            // Email field
            form.OpenElement(25, "div");
            form.AddAttribute(26, "class", "field");
            form.AddMarkupContent(27, "<label for=\"email\">Email</label>\n        ");
            form.OpenElement(28, "div");
            form.AddAttribute(29, "class", "input-icon");
            form.OpenComponent<Icon>(30);
            form.AddComponentParameter(31, "Path", UserIconPath);
            form.CloseComponent();
            form.AddMarkupContent(32, "\n            ");
            form.OpenComponent<InputText>(33);
            form.AddComponentParameter(34, "id", "email");
            form.AddComponentParameter(35, "type", "email");
            form.AddComponentParameter(36, "class", "input");
            form.AddComponentParameter(37, "autocomplete", "username");
            form.AddComponentParameter(38, "placeholder", "name@company.com");
            form.AddComponentParameter(39, "aria-required", "true");
            form.AddComponentParameter(40, "Value", Input.Email);
            form.AddComponentParameter(41, "ValueChanged",
                EventCallback.Factory.Create<string>(this, (Action<string>)(value => Input.Email = value)));
            // InputText needs the expression to identify the field for validation;
            // ValidationMessage's For must point to the same member to show its errors.
            form.AddComponentParameter(42, "ValueExpression", (Expression<Func<string>>)(() => Input.Email));
            form.CloseComponent();
            form.CloseElement();
            form.AddMarkupContent(43, "\n        ");
            form.OpenComponent<ValidationMessage<string>>(44);
            form.AddComponentParameter(45, "For", (Expression<Func<string>>)(() => Input.Email));
            form.CloseComponent();
            form.CloseElement();
            form.AddMarkupContent(46, "\n    ");

            // Password field with show/hide toggle
            form.OpenElement(47, "div");
            form.AddAttribute(48, "class", "field");
            form.AddMarkupContent(49, "<label for=\"password\">Password</label>\n        ");
            form.OpenElement(50, "div");
            form.AddAttribute(51, "class", "input-icon has-action");
            form.OpenComponent<Icon>(52);
            form.AddComponentParameter(53, "Path", LockIconPath);
            form.CloseComponent();
            form.AddMarkupContent(54, "\n            ");
            form.OpenComponent<InputText>(55);
            form.AddComponentParameter(56, "id", "password");
            form.AddComponentParameter(57, "type", "password");
            form.AddComponentParameter(58, "class", "input");
            form.AddComponentParameter(59, "autocomplete", "current-password");
            form.AddComponentParameter(60, "placeholder", "Your password");
            form.AddComponentParameter(61, "aria-required", "true");
            form.AddComponentParameter(62, "Value", Input.Password);
            form.AddComponentParameter(63, "ValueChanged",
                EventCallback.Factory.Create<string>(this, (Action<string>)(value => Input.Password = value)));
            form.AddComponentParameter(64, "ValueExpression", (Expression<Func<string>>)(() => Input.Password));
            form.CloseComponent();
            form.AddMarkupContent(65, "\n            ");
            // type="button" stops this from submitting the form; it names its target input through
            // data-toggle-password and starts with aria-pressed false.
            form.AddMarkupContent(66,
                "<button type=\"button\" class=\"input-action\" data-toggle-password=\"password\" aria-label=\"Show password\" aria-pressed=\"false\">"
                + "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M2 12s3.5-7 10-7 10 7 10 7-3.5 7-10 7S2 12 2 12z\"></path>"
                + "<circle cx=\"12\" cy=\"12\" r=\"3\"></circle></svg></button>");
            form.CloseElement();
            form.AddMarkupContent(67, "\n        ");
            form.OpenComponent<ValidationMessage<string>>(68);
            form.AddComponentParameter(69, "For", (Expression<Func<string>>)(() => Input.Password));
            form.CloseComponent();
            form.CloseElement();
            form.AddMarkupContent(70, "\n    ");

            form.AddMarkupContent(71,
                "<button type=\"submit\" class=\"btn btn-primary btn-block auth-submit\">Sign in "
                + "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M5 12h14M13 6l6 6-6 6\"></path></svg></button>");
        }));
        builder.CloseComponent();
    }

    private async Task SignInAsync()
    {
        // Only reached after DataAnnotations validation passed, so both fields are non-empty and
        // the email is well formed.
        var result = await SignIn.SignInAsync(
            HttpContext!, Input.Email, Input.Password, HttpContext!.RequestAborted);
        // Cleared after every attempt, so a re-rendered form never writes the password back into
        // its value attribute.
        Input.Password = string.Empty;

        if (!result.Success)
        {
            _error = result.Error;
            _rateLimited = result.RateLimited;
            return;
        }

        // A user flagged to change their password always goes to the change page and ignores
        // ReturnUrl; otherwise the query value passes through PortalAuth.SafeReturnUrl. forceLoad
        // makes the browser request the target as a full page load.
        Navigation.NavigateTo(
            result.MustChangePassword
                ? "/account/change-password"
                : PortalAuth.SafeReturnUrl(ReturnUrl),
            forceLoad: true);
    }

    /// <summary>
    /// Invalid submits redraw the form with validation messages, so the password is dropped just as
    /// in SignInAsync.
    /// </summary>
    private void ClearPassword() => Input.Password = string.Empty;

    protected override void OnInitialized()
    {
        // Testing convenience, gated on Development: prefill both fields on a fresh GET from the
        // seeded admin account.
        var seedPassword = Config["Seed:AdminPassword"];
        // All three conditions are required: a POST is skipped so submitted values are not
        // overwritten, and an empty seed password leaves the form blank even in Development.
        if (Env.EnvironmentName == "Development" && HttpMethods.IsGet(HttpContext!.Request.Method)
            && !string.IsNullOrEmpty(seedPassword))
        {
            var email = Config["Seed:AdminEmail"];
            // A missing or empty Seed:AdminEmail falls back to a fixed default address.
            Input.Email = string.IsNullOrEmpty(email) ? "admin@portal.example" : email;
            Input.Password = seedPassword;
        }
    }

    /// <summary>
    /// Injected before OnInitialized runs, so Config and Env are ready there.
    /// </summary>
    [Inject] private PortalSignIn SignIn { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IConfiguration Config { get; set; } = default!;
    [Inject] private IWebHostEnvironment Env { get; set; } = default!;

    /// <summary>
    /// Validation model for the form; both properties start empty rather than null, so an untouched
    /// field fails Required with its message, such as "Enter your password.".
    /// </summary>
    private sealed class LoginInput
    {
        /// <summary>
        /// Required runs first for empty input; EmailAddress then rejects a non-empty value that is
        /// not a valid address.
        /// </summary>
        [Required(ErrorMessage = "Enter your email address.")]
        [EmailAddress(ErrorMessage = "Enter a valid email address.")]
        public string Email { get; set; } = string.Empty;

        [Required(ErrorMessage = "Enter your password.")]
        public string Password { get; set; } = string.Empty;
    }
}
