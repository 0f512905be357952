/*
 * Renders and drives the operator-accounts page: a table of accounts, one side panel that switches
 * between add, edit, temporary-password and confirmation views, and page banners for status and
 * errors. OnInitializedAsync loads everything once: the signed-in user's id, the roles, then the
 * accounts. Each change to an account goes through Admin and is followed by a full reload of the
 * list through RefreshUsersAsync. The panel is a small state machine over _panel, _target and
 * _confirm. StartAdd, StartEdit and Ask open it, and ClosePanel resets it. The _busy flag disables
 * buttons while a call runs, and one cancellation source, cancelled in Dispose, is passed to every
 * service call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VelriNor.Console.Services;
using VelriNor.WebPortal.Auth;
using VelriNor.WebPortal.Components.Shared;
using VelriNor.WebPortal.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace VelriNor.WebPortal.Components.Pages;

// Operator administration: list, add, edit, role changes, password resets,
// deactivation and deletion of operator accounts.
[RequirePermission("users.manage")]
[Route("/users")]
public class Users : ComponentBase, IDisposable
{
    /// <summary>
    /// UserClient supplies only the signed-in account's id. Admin performs every listing and every
    /// change of roles and accounts. JS and Toasts are used only to copy the temporary password and
    /// report how that went.
    /// </summary>
    [Inject] private ToastService Toasts { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IUserClient UserClient { get; set; } = default!;
    [Inject] private IUserAdminClient Admin { get; set; } = default!;

    /// <summary>
    /// Its token goes to every service call. Dispose cancels it, and the exception filters
    /// throughout the class then let the resulting exceptions pass instead of writing error text
    /// into a component that is going away.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Starts as an empty list so the role loops in the render can run before anything has loaded.
    /// It stays empty if loading fails before the roles arrive.
    /// </summary>
    private IReadOnlyList<RoleDetailData>? _roles = Array.Empty<RoleDetailData>();
    /// <summary>
    /// Null means not loaded yet: the table shows a skeleton and Add user is disabled. After a
    /// failed first load it becomes an empty list, so the empty state shows instead.
    /// </summary>
    private IReadOnlyList<ManagedUserData>? _users;
    /// <summary>
    /// Compared against each row's UserId to lock the signed-in account's role picker and its
    /// reset, deactivate and delete buttons.
    /// </summary>
    private string? _currentUserId;

    /// <summary>
    /// Page-level banners: _error is red and _status is informational. RunAsync clears _error when
    /// an action starts and clears _status when one fails, so a failure never sits beside an older
    /// success message.
    /// </summary>
    private string? _error;
    private string? _status;
    /// <summary>
    /// Set while a service call runs. It disables the action buttons and makes SaveFormAsync return
    /// at once, so a double submit does not send two requests.
    /// </summary>
    private bool _busy;

    // What the last reload decided, counted. A role picker keyed by the user's own id
    // cannot repaint when the answer is a refusal — the id never changes — so its key
    // carries this counter as well, and a user whose role did not change by then gets a
    // fresh picker sitting on their real role.
    private int _roleRevision;

    /// <summary>
    /// Selects which view the side panel shows. The default value None hides the panel entirely.
    /// </summary>
    private Panel _panel;
    /// <summary>
    /// Selects which confirmation the Confirm panel asks for. ConfirmTitle, ConfirmText,
    /// ConfirmButton and ConfirmAsync all switch on it.
    /// </summary>
    private Confirm _confirm;
    /// <summary>
    /// The account the open panel acts on. It is null while adding and is cleared by ClosePanel.
    /// </summary>
    private ManagedUserData? _target;

    // The add/edit form, held in plain fields.
    private string _formEmail = string.Empty;
    private string _formName = string.Empty;
    private string _formRoleId = string.Empty;
    private string _formPassword = string.Empty;
    /// <summary>
    /// When true, CreateUserAsync receives null instead of _formPassword and the password field is
    /// hidden. Each StartAdd sets it back to true.
    /// </summary>
    private bool _generatePassword = true;
    /// <summary>
    /// Error shown inside the open form, separate from the page banner. It is set either by
    /// validation in SaveFormAsync or by a failed save.
    /// </summary>
    private string? _formError;

    // The one place the temporary password is ever shown.
    private string? _temporaryPassword;

    /// <summary>
    /// SVG path data passed as the Path parameter of Icon in the banners, the password panel and
    /// the empty state.
    /// </summary>
    private const string WarningIcon = "M12 9v4m-1.637-9.409L2.257 17.125a1.914 1.914 0 0 0 1.636 2.871h16.214a1.914 1.914 0 0 0 1.636-2.87L13.637 3.59a1.914 1.914 0 0 0-3.274 0M12 16h.01";
    private const string CheckIcon = "M3 12a9 9 0 1 0 18 0a9 9 0 1 0-18 0M9 12l2 2l4-4";
    private const string KeyIcon = "M16.555 3.843l3.602 3.602a2.877 2.877 0 0 1 0 4.069l-2.643 2.643a2.877 2.877 0 0 1-4.069 0l-.301-.301l-6.558 6.558A2 2 0 0 1 5.172 21H3v-2.172a2 2 0 0 1 .586-1.414l6.558-6.558l-.301-.301a2.877 2.877 0 0 1 0-4.069l2.643-2.643a2.877 2.877 0 0 1 4.069 0M15 9h.01";
    private const string UsersIcon = "M5 7a4 4 0 1 0 8 0a4 4 0 1 0-8 0M3 21v-2a4 4 0 0 1 4-4h4a4 4 0 0 1 4 4v2m1-17.87a4 4 0 0 1 0 7.75M21 21v-2a4 4 0 0 0-3-3.85";

    /// <summary>
    /// Sequence numbers in this method are fixed per source position and let the renderer match old
    /// output to new. A new element or attribute needs its own unused number, not a shifted or
    /// reused one.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Users · VelriNor")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenComponent<PageHeader>(4);
        builder.AddComponentParameter(5, "Title", "Users");
        builder.AddComponentParameter(6, "Subtitle", "Operator accounts, their roles and sign-in status");
        builder.AddAttribute(7, "Actions", (RenderFragment)(actions =>
        {
            actions.OpenElement(8, "button");
            actions.AddAttribute(9, "type", "button");
            actions.AddAttribute(10, "class", "btn btn-primary");
            actions.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartAdd));
            // Add user stays disabled while the list has not loaded, which includes prerender when
            // nothing is fetched, and while a call runs.
            actions.AddAttribute(12, "disabled", _users is null || _busy);
            actions.AddContent(13, "Add user");
            actions.CloseElement();
        }));
        builder.CloseComponent();

        // Both banners can show at once, for example when an add succeeds but the reload that
        // follows it fails.
        if (_error is not null)
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "alert alert-danger");
            builder.AddAttribute(16, "role", "alert");
            builder.OpenComponent<Icon>(17);
            builder.AddComponentParameter(18, "Path", WarningIcon);
            builder.CloseComponent();
            builder.OpenElement(19, "span");
            builder.AddContent(20, _error);
            builder.CloseElement();
            builder.CloseElement();
        }

        if (_status is not null)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "alert alert-info");
            builder.AddAttribute(23, "role", "status");
            builder.OpenComponent<Icon>(24);
            builder.AddComponentParameter(25, "Path", CheckIcon);
            builder.CloseComponent();
            builder.OpenElement(26, "span");
            builder.AddContent(27, _status);
            builder.CloseElement();
            builder.CloseElement();
        }

        // One section holds whichever panel is open. Add and Edit share the form and differ only
        // in heading, password controls and button text.
        if (_panel != Panel.None)
        {
            builder.OpenElement(28, "section");
            builder.AddAttribute(29, "class", "card users-panel");
            builder.AddAttribute(30, "aria-labelledby", "users-panel-title");
            switch (_panel)
            {
                case Panel.Add:
                case Panel.Edit:
                    // The Panel.Edit test is needed because _target is null while adding. If
                    // _currentUserId were also null, null == null would otherwise lock the role
                    // picker on the add form.
                    var ownRoleLocked = _target?.UserId == _currentUserId && _panel == Panel.Edit;

                    builder.OpenElement(31, "header");
                    builder.AddAttribute(32, "class", "card-header");
                    builder.OpenElement(33, "h2");
                    builder.AddAttribute(34, "class", "card-title");
                    builder.AddAttribute(35, "id", "users-panel-title");
                    builder.AddContent(36, _panel == Panel.Add ? "Add user" : "Edit " + _target?.Email);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(37, "\n                ");

                    builder.OpenElement(38, "form");
                    builder.AddAttribute(39, "class", "card-body form-stack users-form");
                    builder.AddAttribute(40, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SaveFormAsync));
                    // Preventing the default stops the browser's own form submission, so pressing
                    // Enter or clicking submit only runs SaveFormAsync.
                    builder.AddEventPreventDefaultAttribute(41, "onsubmit", true);

                    if (_formError is not null)
                    {
                        builder.OpenElement(42, "div");
                        builder.AddAttribute(43, "class", "alert alert-danger");
                        builder.AddAttribute(44, "role", "alert");
                        builder.OpenComponent<Icon>(45);
                        builder.AddComponentParameter(46, "Path", WarningIcon);
                        builder.CloseComponent();
                        builder.OpenElement(47, "span");
                        builder.AddContent(48, _formError);
                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    builder.OpenElement(49, "div");
                    builder.AddAttribute(50, "class", "users-form-grid");

                    builder.OpenElement(51, "div");
                    builder.AddAttribute(52, "class", "field");
                    builder.AddMarkupContent(53, "<label for=\"users-email\">Email</label>\n                            ");
                    builder.OpenElement(54, "input");
                    builder.AddAttribute(55, "id", "users-email");
                    builder.AddAttribute(56, "class", "input");
                    builder.AddAttribute(57, "type", "email");
                    builder.AddAttribute(58, "autocomplete", "off");
                    // The required attribute lets the browser block an empty email before submit.
                    // SaveFormAsync checks the same thing again, and also rejects an email made
                    // only of spaces.
                    builder.AddAttribute(59, "required");
                    builder.AddAttribute(60, "value", BindConverter.FormatValue(_formEmail));
                    // The binder writes the input's text into _formEmail on change.
                    // SetUpdatesAttributeName tells the renderer the browser has already updated
                    // value, so the field and the text on screen stay in step.
                    builder.AddAttribute(61, "onchange", EventCallback.Factory.CreateBinder(this, value => _formEmail = value, _formEmail));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(62, "\n                        ");

                    builder.OpenElement(63, "div");
                    builder.AddAttribute(64, "class", "field");
                    builder.AddMarkupContent(65, "<label for=\"users-name\">Display name</label>\n                            ");
                    builder.OpenElement(66, "input");
                    builder.AddAttribute(67, "id", "users-name");
                    builder.AddAttribute(68, "class", "input");
                    builder.AddAttribute(69, "autocomplete", "off");
                    builder.AddAttribute(70, "value", BindConverter.FormatValue(_formName));
                    builder.AddAttribute(71, "onchange", EventCallback.Factory.CreateBinder(this, value => _formName = value, _formName));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(72, "\n                        ");

                    builder.OpenElement(73, "div");
                    builder.AddAttribute(74, "class", "field");
                    builder.AddMarkupContent(75, "<label for=\"users-role\">Role</label>\n                            ");
                    builder.OpenElement(76, "select");
                    builder.AddAttribute(77, "id", "users-role");
                    builder.AddAttribute(78, "class", "select");
                    // Editing your own account disables this picker. _formRoleId still holds your
                    // own role from StartEdit, so the save sends it unchanged.
                    builder.AddAttribute(79, "disabled", ownRoleLocked);
                    builder.AddAttribute(80, "value", BindConverter.FormatValue(_formRoleId));
                    builder.AddAttribute(81, "onchange", EventCallback.Factory.CreateBinder(this, value => _formRoleId = value, _formRoleId));
                    builder.SetUpdatesAttributeName("value");
                    foreach (var role in _roles!)
                    {
                        builder.OpenElement(82, "option");
                        builder.AddAttribute(83, "value", role.RoleId);
                        builder.AddContent(84, role.Name);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    if (ownRoleLocked)
                    {
                        builder.AddMarkupContent(85, "<span class=\"field-hint\">You can't change your own role.</span>");
                    }
                    builder.CloseElement();
                    builder.CloseElement();

                    // Password controls appear only when adding; the edit form never sends a
                    // password.
                    if (_panel == Panel.Add)
                    {
                        builder.OpenElement(86, "label");
                        builder.AddAttribute(87, "class", "toggle");
                        builder.OpenElement(88, "input");
                        builder.AddAttribute(89, "type", "checkbox");
                        builder.AddAttribute(90, "role", "switch");
                        builder.AddAttribute(91, "checked", BindConverter.FormatValue(_generatePassword));
                        // Bound to checked rather than value. Unticking it shows the password
                        // field below on the next render.
                        builder.AddAttribute(92, "onchange", EventCallback.Factory.CreateBinder(this, value => _generatePassword = value, _generatePassword));
                        builder.SetUpdatesAttributeName("checked");
                        builder.CloseElement();
                        builder.AddMarkupContent(93, "\n                            <span class=\"toggle-track\"></span>\n                            Generate a temporary password (they choose their own at first sign-in)\n                        ");
                        builder.CloseElement();

                        if (!_generatePassword)
                        {
                            builder.OpenElement(94, "div");
                            builder.AddAttribute(95, "class", "field");
                            builder.AddMarkupContent(96, "<label for=\"users-password\">Password</label>\n                                ");
                            builder.OpenElement(97, "input");
                            builder.AddAttribute(98, "id", "users-password");
                            builder.AddAttribute(99, "class", "input");
                            builder.AddAttribute(100, "type", "password");
                            builder.AddAttribute(101, "autocomplete", "new-password");
                            builder.AddAttribute(102, "value", BindConverter.FormatValue(_formPassword));
                            builder.AddAttribute(103, "onchange", EventCallback.Factory.CreateBinder(this, value => _formPassword = value, _formPassword));
                            builder.SetUpdatesAttributeName("value");
                            builder.CloseElement();
                            builder.AddMarkupContent(104, "\n                                ");
                            // The hint states the same minimum of 10 characters that SaveFormAsync
                            // enforces.
                            builder.AddMarkupContent(105, "<span class=\"field-hint\">At least 10 characters.</span>");
                            builder.CloseElement();
                        }
                    }

                    builder.OpenElement(106, "div");
                    builder.AddAttribute(107, "class", "users-panel-actions");
                    builder.OpenElement(108, "button");
                    builder.AddAttribute(109, "type", "submit");
                    builder.AddAttribute(110, "class", "btn btn-primary");
                    builder.AddAttribute(111, "disabled", _busy);
                    builder.AddContent(112, _panel == Panel.Add ? "Add user" : "Save");
                    builder.CloseElement();
                    builder.AddMarkupContent(113, "\n                        ");
                    builder.OpenElement(114, "button");
                    builder.AddAttribute(115, "type", "button");
                    builder.AddAttribute(116, "class", "btn btn-ghost");
                    builder.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePanel));
                    builder.AddContent(118, "Cancel");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    break;

                // Reached after an add or a reset that returned a temporary password. The value
                // lives only in _temporaryPassword, and ClosePanel clears it.
                case Panel.Password:
                    builder.OpenElement(119, "header");
                    builder.AddAttribute(120, "class", "card-header");
                    builder.OpenElement(121, "h2");
                    builder.AddAttribute(122, "class", "card-title");
                    builder.AddAttribute(123, "id", "users-panel-title");
                    builder.AddContent(124, "Temporary password for ");
                    // After an add, _target is found by email in the reloaded list. If that reload
                    // failed or found no match, _target is null and the heading ends without an
                    // email.
                    builder.AddContent(125, _target?.Email);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(126, "\n                ");

                    builder.OpenElement(127, "div");
                    builder.AddAttribute(128, "class", "card-body form-stack");
                    builder.OpenElement(129, "div");
                    builder.AddAttribute(130, "class", "alert alert-warning");
                    builder.AddAttribute(131, "role", "alert");
                    builder.OpenComponent<Icon>(132);
                    builder.AddComponentParameter(133, "Path", KeyIcon);
                    builder.CloseComponent();
                    builder.AddMarkupContent(134, "\n                        ");
                    builder.AddMarkupContent(135, "<span>Shown only once. Give it to the user securely — they must choose a new password when they sign in.</span>");
                    builder.CloseElement();
                    builder.AddMarkupContent(136, "\n                    ");

                    builder.OpenElement(137, "div");
                    builder.AddAttribute(138, "class", "users-secret");
                    builder.OpenElement(139, "code");
                    builder.AddAttribute(140, "class", "mono users-secret-value");
                    builder.AddContent(141, _temporaryPassword);
                    builder.CloseElement();
                    builder.AddMarkupContent(142, "\n                        ");
                    builder.OpenElement(143, "button");
                    builder.AddAttribute(144, "type", "button");
                    builder.AddAttribute(145, "class", "btn btn-secondary btn-sm");
                    // Copy and Done are the only ways out of this panel, apart from another action
                    // that changes _panel.
                    builder.AddAttribute(146, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyPasswordAsync));
                    builder.AddContent(147, "Copy");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(148, "\n                    ");

                    builder.OpenElement(149, "div");
                    builder.AddAttribute(150, "class", "users-panel-actions");
                    builder.OpenElement(151, "button");
                    builder.AddAttribute(152, "type", "button");
                    builder.AddAttribute(153, "class", "btn btn-primary");
                    builder.AddAttribute(154, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePanel));
                    builder.AddContent(155, "Done");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    break;

                case Panel.Confirm:
                    builder.OpenElement(156, "header");
                    builder.AddAttribute(157, "class", "card-header");
                    builder.OpenElement(158, "h2");
                    builder.AddAttribute(159, "class", "card-title");
                    builder.AddAttribute(160, "id", "users-panel-title");
                    builder.AddContent(161, ConfirmTitle);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(162, "\n                ");

                    builder.OpenElement(163, "div");
                    builder.AddAttribute(164, "class", "card-body form-stack");
                    builder.OpenElement(165, "p");
                    builder.AddContent(166, ConfirmText);
                    builder.CloseElement();
                    builder.AddMarkupContent(167, "\n                    ");
                    builder.OpenElement(168, "div");
                    builder.AddAttribute(169, "class", "users-panel-actions");
                    builder.OpenElement(170, "button");
                    builder.AddAttribute(171, "type", "button");
                    // Reactivate gets the primary style; the other three confirmations use the
                    // danger style.
                    builder.AddAttribute(172, "class", "btn " + (_confirm == Confirm.Reactivate ? "btn-primary" : "btn-danger"));
                    builder.AddAttribute(173, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmAsync));
                    builder.AddAttribute(174, "disabled", _busy);
                    builder.AddContent(175, ConfirmButton);
                    builder.CloseElement();
                    builder.AddMarkupContent(176, "\n                        ");
                    builder.OpenElement(177, "button");
                    builder.AddAttribute(178, "type", "button");
                    builder.AddAttribute(179, "class", "btn btn-ghost");
                    builder.AddAttribute(180, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePanel));
                    builder.AddContent(181, "Cancel");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    break;
            }
            builder.CloseElement();
        }

        builder.OpenElement(182, "section");
        builder.AddAttribute(183, "class", "card");
        builder.AddAttribute(184, "aria-label", "Users");
        // Three states: null shows the loading skeleton, an empty list shows the empty state, and
        // anything else shows the table.
        if (_users is null)
        {
            builder.AddMarkupContent(185, "<div class=\"card-body users-loading\"><div class=\"skeleton skeleton-rows\" aria-label=\"Loading users\"></div></div>");
        }
        else if (_users.Count == 0)
        {
            builder.OpenComponent<EmptyState>(186);
            builder.AddComponentParameter(187, "Icon", UsersIcon);
            builder.AddComponentParameter(188, "Title", "No users");
            builder.AddComponentParameter(189, "Text", "Add the first operator account.");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(190, "div");
            builder.AddAttribute(191, "class", "table-wrap");
            builder.OpenElement(192, "table");
            builder.AddAttribute(193, "class", "table users-table");
            builder.AddMarkupContent(194, "<thead><tr><th scope=\"col\">Name</th><th scope=\"col\">Email</th><th scope=\"col\">Role</th><th scope=\"col\">Status</th><th scope=\"col\">Last sign-in</th><th scope=\"col\"><span class=\"sr-only\">Actions</span></th></tr></thead>\n                ");
            builder.OpenElement(195, "tbody");
            foreach (var user in _users)
            {
                var isSelf = user.UserId == _currentUserId;

                builder.OpenElement(196, "tr");
                // Keying rows by UserId lets the renderer move existing rows when a reload
                // reorders or removes accounts, instead of patching the wrong row in place.
                builder.SetKey(user.UserId);

                builder.OpenElement(197, "td");
                builder.OpenElement(198, "span");
                builder.AddAttribute(199, "class", "users-name");
                // A missing or whitespace-only display name shows as an em dash.
                builder.AddContent(200, string.IsNullOrWhiteSpace(user.DisplayName) ? "—" : user.DisplayName);
                builder.CloseElement();
                // The You pill wins over the temporary-password pill, so the signed-in account
                // never shows the latter.
                if (isSelf)
                {
                    builder.AddMarkupContent(201, "<span class=\"pill pill-info\">You</span>");
                }
                else if (user.MustChangePassword)
                {
                    builder.AddMarkupContent(202, "<span class=\"pill pill-warning\">Temporary password</span>");
                }
                builder.CloseElement();
                builder.AddMarkupContent(203, "\n                            ");

                builder.OpenElement(204, "td");
                builder.AddAttribute(205, "class", "mono");
                builder.AddContent(206, user.Email);
                builder.CloseElement();
                builder.AddMarkupContent(207, "\n                            ");

                builder.OpenElement(208, "td");
                builder.OpenElement(209, "select");
                builder.AddAttribute(210, "class", "select users-role-select");
                // The select's value always comes from the loaded data, never from the pick
                // itself. A pick changes the data only after UpdateUserRoleAsync succeeds and the
                // list reloads.
                builder.AddAttribute(211, "value", user.RoleId);
                builder.AddAttribute(212, "aria-label", "Role of " + user.Email);
                builder.AddAttribute(213, "disabled", isSelf || _busy);
                builder.AddAttribute(214, "title", isSelf ? "You can't change your own role" : null);
                // The lambda captures this row's user, so the change goes to the account whose row
                // was used.
                builder.AddAttribute(215, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ChangeRoleAsync(user, e.Value?.ToString())));
                // Worked case: row u1 is keyed (u1, 0). A refused change bumps _roleRevision to 1,
                // the key becomes (u1, 1), and the renderer builds a new select showing u1's
                // stored role instead of the rejected pick.
                builder.SetKey((user.UserId, _roleRevision));
                // If the user's role is absent from _roles, an extra option built from the row's
                // own RoleId and RoleName goes first. The select can then still show that role
                // instead of silently showing another.
                if (_roles!.All(r => r.RoleId != user.RoleId))
                {
                    builder.OpenElement(216, "option");
                    builder.AddAttribute(217, "value", user.RoleId);
                    builder.AddContent(218, user.RoleName);
                    builder.CloseElement();
                }
                foreach (var role in _roles!)
                {
                    builder.OpenElement(219, "option");
                    builder.AddAttribute(220, "value", role.RoleId);
                    builder.AddContent(221, role.Name);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(222, "\n                            ");

                builder.OpenElement(223, "td");
                builder.OpenElement(224, "span");
                builder.AddAttribute(225, "class", "pill " + (user.IsActive ? "pill-success" : "pill-neutral"));
                builder.AddContent(226, user.IsActive ? "Active" : "Deactivated");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(227, "\n                            ");

                builder.OpenElement(228, "td");
                // The title shows the exact time in the universal sortable "u" format. The cell
                // text is relative to now, or Never when there is no sign-in.
                builder.AddAttribute(229, "title", user.LastLoginAt?.ToString("u"));
                builder.AddContent(230, user.LastLoginAt is { } lastLogin ? Format.Ago(lastLogin, DateTimeOffset.UtcNow) : "Never");
                builder.CloseElement();
                builder.AddMarkupContent(231, "\n                            ");

                builder.OpenElement(232, "td");
                builder.OpenElement(233, "div");
                builder.AddAttribute(234, "class", "users-row-actions");

                builder.OpenElement(235, "button");
                builder.AddAttribute(236, "type", "button");
                builder.AddAttribute(237, "class", "btn btn-ghost btn-sm");
                // Edit stays enabled for the signed-in account; only the role picker is locked
                // inside the form.
                builder.AddAttribute(238, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartEdit(user)));
                builder.AddAttribute(239, "disabled", _busy);
                builder.AddContent(240, "Edit");
                builder.CloseElement();
                builder.AddMarkupContent(241, "\n                                    ");

                builder.OpenElement(242, "button");
                builder.AddAttribute(243, "type", "button");
                builder.AddAttribute(244, "class", "btn btn-ghost btn-sm");
                builder.AddAttribute(245, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ask(user, Confirm.ResetPassword)));
                // Reset, deactivate and delete are all disabled for the signed-in account.
                builder.AddAttribute(246, "disabled", isSelf || _busy);
                builder.AddAttribute(247, "title", isSelf ? "Use Settings → Change password for your own account" : null);
                builder.AddContent(248, "Reset password");
                builder.CloseElement();
                builder.AddMarkupContent(249, "\n                                    ");

                builder.OpenElement(250, "button");
                builder.AddAttribute(251, "type", "button");
                builder.AddAttribute(252, "class", "btn btn-ghost btn-sm");
                // The same button asks to deactivate an active account or to reactivate an
                // inactive one.
                builder.AddAttribute(253, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ask(user, user.IsActive ? Confirm.Deactivate : Confirm.Reactivate)));
                builder.AddAttribute(254, "disabled", isSelf || _busy);
                builder.AddContent(255, user.IsActive ? "Deactivate" : "Reactivate");
                builder.CloseElement();
                builder.AddMarkupContent(256, "\n                                    ");

                builder.OpenElement(257, "button");
                builder.AddAttribute(258, "type", "button");
                builder.AddAttribute(259, "class", "btn btn-ghost btn-sm users-danger");
                builder.AddAttribute(260, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ask(user, Confirm.Delete)));
                builder.AddAttribute(261, "disabled", isSelf || _busy);
                builder.AddContent(262, "Delete");
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Data is fetched once, interactively.
        if (!RendererInfo.IsInteractive) return;
        // During prerender the return above skips loading, so _users stays null and the skeleton
        // shows until the interactive render.
        try
        {
            // Own id first, then roles, then users. A throw at any step skips the rest, leaves the
            // fields already assigned, and leaves _users null until the catch replaces it.
            _currentUserId = (await UserClient.GetCurrentUserAsync(_cts.Token)).UserId;
            _roles = await Admin.ListRolesAsync(_cts.Token);
            await RefreshUsersAsync();
        }
        catch (Exception e) when (!_cts.IsCancellationRequested)
        {
            _error = "Could not load users: " + RpcMessages.Describe(e, Denied);
            // The ??= operator keeps a list that did load and otherwise swaps the null for an
            // empty list, so a failed load ends on the empty state rather than a skeleton forever.
            _users ??= Array.Empty<ManagedUserData>();
        }
    }

    /// <summary>
    /// Passed to RpcMessages.Describe in every catch of this component.
    /// </summary>
    private const string Denied = "You don't have permission to manage users.";

    /// <summary>
    /// Replaces the whole list. Exceptions go to the caller, which decides whether the failure
    /// becomes a form error or a page error.
    /// </summary>
    private async Task RefreshUsersAsync()
        => _users = await Admin.ListUsersAsync(_cts.Token);

    private async Task ChangeRoleAsync(ManagedUserData user, string? roleId)
    {
        // Empty selections, and picks of the role the user already has, return before any call.
        if (string.IsNullOrEmpty(roleId) || roleId == user.RoleId) return;
        // Used only for the status text. If the id is not in _roles, the message falls back to "in
        // the new role".
        var role = _roles?.FirstOrDefault(r => r.RoleId == roleId);
        // The refusal changes that one option, never the option list, so the repaint must
        // be keyed — revertRoles forces the response, rather than relying on the diff to
        // see a change that is not in the data.
        await RunAsync(async () =>
        {
            // If the update succeeds but the reload throws, RunAsync still bumps the revision, and
            // the picker returns to the role held in the stale list.
            await Admin.UpdateUserRoleAsync(user.UserId, roleId, _cts.Token);
            _status = user.Email + " is now " + (role?.Name ?? "in the new role") + ".";
            await RefreshUsersAsync();
        }, "change the role", revertRoles: true);
    }

    /// <summary>
    /// Resets every form field so nothing from an earlier add or edit carries over.
    /// </summary>
    private void StartAdd()
    {
        _target = null;
        _formEmail = _formName = _formPassword = string.Empty;
        // Default role is the first non-builtin role, else the first role, else empty. With roles
        // Admin (builtin) and Ops (custom), Ops is preselected. With no roles, the empty id later
        // fails validation with "Choose a role."
        _formRoleId = _roles?.FirstOrDefault(r => !r.IsBuiltin)?.RoleId
            ?? _roles?.FirstOrDefault()?.RoleId
            ?? string.Empty;
        _generatePassword = true;
        _formError = null;
        _panel = Panel.Add;
    }

    /// <summary>
    /// Copies the row into the form. The password fields are left alone because the edit form never
    /// shows them.
    /// </summary>
    private void StartEdit(ManagedUserData user)
    {
        _target = user;
        _formEmail = user.Email;
        _formName = user.DisplayName;
        _formRoleId = user.RoleId;
        _formError = null;
        _panel = Panel.Edit;
    }

    /// <summary>
    /// Only records what to confirm and for whom; nothing is sent until ConfirmAsync.
    /// </summary>
    private void Ask(ManagedUserData user, Confirm what)
    {
        _target = user;
        _confirm = what;
        _panel = Panel.Confirm;
    }

    /// <summary>
    /// Clears the temporary password and any typed password along with the panel, so neither stays
    /// in component state once the panel is gone.
    /// </summary>
    private void ClosePanel()
    {
        _panel = Panel.None;
        _temporaryPassword = null;
        _formPassword = string.Empty;
        _target = null;
    }

    private async Task SaveFormAsync()
    {
        // Guards against a second submit while a save is still running.
        if (_busy) return;
        // Checks run in order and stop at the first failure. Example: adding with generation off,
        // email filled, a role chosen and password "abc123" gives the length message, since 6 <
        // 10.
        _formError = string.IsNullOrWhiteSpace(_formEmail) ? "Enter an email address."
            : string.IsNullOrEmpty(_formRoleId) ? "Choose a role."
            : _panel == Panel.Add && !_generatePassword && _formPassword.Length < 10
                ? "The password must be at least 10 characters."
                : null;
        if (_formError is not null) return;

        // Unlike RunAsync, this path reports failures in _formError and leaves the panel open so
        // the entries can be corrected.
        _busy = true;
        try
        {
            // Email and name are trimmed before sending; the password is sent exactly as typed.
            var email = _formEmail.Trim();

            if (_panel == Panel.Add)
            {
                // A null password is passed when generation is on. The returned string, if not
                // null, is shown once in the password panel.
                var temporary = await Admin.CreateUserAsync(
                    email, _formName.Trim(),
                    _generatePassword ? null : _formPassword, _formRoleId, _cts.Token);
                _status = "Added " + email + ".";
                // The reload has its own catch, so a reload failure after a successful create
                // still reaches the password panel instead of losing the temporary password.
                try
                {
                    await RefreshUsersAsync();
                }
                catch (Exception e) when (!_cts.IsCancellationRequested)
                {
                    _error = "Could not reload users: " + RpcMessages.Describe(e, Denied);
                }
                _formPassword = string.Empty; // never left in the DOM past this point
                if (temporary is not null)
                {
                    // The new account's row is found by a case-insensitive email match in the
                    // reloaded list.
                    _target = _users?.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));
                    _temporaryPassword = temporary;
                    _panel = Panel.Password;
                }
                else ClosePanel();
            }
            else if (_target is { } user)
            {
                // If this update succeeds but the reload throws, the outer catch puts the message
                // in _formError and the panel stays open.
                await Admin.UpdateUserAsync(user.UserId, email, _formName.Trim(), _formRoleId, _cts.Token);
                _status = "Saved " + email + ".";
                await RefreshUsersAsync();
                ClosePanel();
            }
        }
        catch (Exception e) when (!_cts.IsCancellationRequested)
        {
            _formError = RpcMessages.Describe(e, Denied);
        }
        finally
        {
            // Runs on success, on caught failures, and when a cancellation exception passes the
            // filter.
            _busy = false;
        }
    }

    /// <summary>
    /// In these three switches, the default arm covers Delete.
    /// </summary>
    private string ConfirmTitle => _confirm switch
    {
        Confirm.ResetPassword => "Reset password?",
        Confirm.Deactivate => "Deactivate user?",
        Confirm.Reactivate => "Reactivate user?",
        _ => "Delete user?",
    };

    private string ConfirmText => _confirm switch
    {
        Confirm.ResetPassword => _target?.Email + " gets a new temporary password (shown once) and must choose their own at next sign-in. Their current password stops working.",
        Confirm.Deactivate => _target?.Email + " can no longer sign in, and their open sessions are signed out. You can reactivate them later.",
        Confirm.Reactivate => _target?.Email + " can sign in again.",
        _ => _target?.Email + " is removed permanently. Deactivate instead if you might need the account again.",
    };

    private string ConfirmButton => _confirm switch
    {
        Confirm.ResetPassword => "Reset password",
        Confirm.Deactivate => "Deactivate",
        Confirm.Reactivate => "Reactivate",
        _ => "Delete",
    };

    private async Task ConfirmAsync()
    {
        // The target is copied to a local, so the lambdas and status texts below do not read
        // _target after RunAsync has changed the panel.
        if (_target is not { } user) return;
        switch (_confirm)
        {
            case Confirm.ResetPassword:
                // temporary is assigned before the reload. A reset whose reload fails therefore
                // still opens the password panel, alongside the error banner.
                string? temporary = null;
                await RunAsync(async () =>
                {
                    temporary = await Admin.ResetUserPasswordAsync(user.UserId, _cts.Token);
                    _status = "Password reset for " + user.Email + "; they must choose a new one at next sign-in.";
                    await RefreshUsersAsync();
                }, "reset the password");
                // Null here when the reset threw or returned nothing. RunAsync has already closed
                // the confirm panel, so nothing reopens it.
                if (temporary is not null)
                {
                    _target = user;
                    _temporaryPassword = temporary;
                    _panel = Panel.Password;
                }
                break;
            case Confirm.Deactivate:
            case Confirm.Reactivate:
                // Reactivate maps to true and Deactivate to false.
                var active = _confirm == Confirm.Reactivate;
                await RunAsync(async () =>
                {
                    await Admin.SetUserActiveAsync(user.UserId, active, _cts.Token);
                    _status = (active ? "Reactivated " + user.Email + "." : "Deactivated " + user.Email + "; their sessions were signed out.");
                    await RefreshUsersAsync();
                }, active ? "reactivate the user" : "deactivate the user");
                break;
            default:
                await RunAsync(async () =>
                {
                    await Admin.DeleteUserAsync(user.UserId, _cts.Token);
                    _status = "Deleted " + user.Email + ".";
                    await RefreshUsersAsync();
                }, "delete the user");
                break;
        }
    }

    /// <summary>
    /// Copies through a page script function. A JSException becomes a warning toast that asks the
    /// operator to copy by hand.
    /// </summary>
    private async Task CopyPasswordAsync()
    {
        try
        {
            await JS.InvokeVoidAsync("bradanexPortal.copyText", _temporaryPassword!);
            Toasts.Show("Password copied", ToastKind.Success);
        }
        catch (JSException)
        {
            Toasts.Show("Couldn't copy — select the password and copy it by hand.", ToastKind.Warning);
        }
    }

    /// <summary>
    /// Shared wrapper for row and confirm actions. It marks the page busy, clears the old error,
    /// closes a confirm panel, runs the action, and turns a failure into a page banner.
    /// </summary>
    private async Task RunAsync(Func<Task> action, string what, bool revertRoles = false)
    {
        _busy = true;
        _error = null;
        // Closing the confirm panel first means a failure leaves no dialog open. The reset path
        // reopens the panel itself as the password view.
        if (_panel == Panel.Confirm) _panel = Panel.None;
        try
        {
            await action();
        }
        catch (Exception e) when (!_cts.IsCancellationRequested)
        {
            _status = null;
            _error = "Could not " + what + ": " + RpcMessages.Describe(e, Denied);
            // Only role changes pass revertRoles, so only they re-key the pickers on failure.
            if (revertRoles) _roleRevision++;
        }
        finally
        {
            _busy = false;
        }
    }

    public void Dispose()
    {
        // Cancelling before disposing lets in-flight calls stop with cancellation exceptions,
        // which the catch filters do not swallow.
        _cts.Cancel();
        _cts.Dispose();
    }

    /// <summary>
    /// ResetPassword is 0, so it is the value of _confirm before any Ask.
    /// </summary>
    private enum Confirm
    {
        ResetPassword = 0,
        Deactivate = 1,
        Reactivate = 2,
        Delete = 3,
    }

    /// <summary>
    /// None is 0, so a new component starts with no panel open.
    /// </summary>
    private enum Panel
    {
        None = 0,
        Add = 1,
        Edit = 2,
        Password = 3,
        Confirm = 4,
    }
}
