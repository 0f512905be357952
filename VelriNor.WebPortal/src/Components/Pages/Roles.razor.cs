/*
 * Shows the role list beside an editor for one role's name, description and permission switches,
 * and builds the whole page by hand with RenderTreeBuilder rather than markup. The private fields
 * (_roles, _editor, _pendingRole, _confirmDelete, _busy, _error and _status) are the page state,
 * and every render reads them to decide which banners, buttons and editor parts appear. Each
 * server action (load, save, create, duplicate, delete) runs through RunAsync, which sets _busy,
 * turns failures into the error banner and ends by calling LoadAsync. LoadAsync refetches the list
 * and rebuilds the editor. The one CancellationTokenSource is passed to every Admin call and is
 * cancelled when the component is disposed.
 */
using VelriNor.Console.Services;
using VelriNor.WebPortal.Auth;
using VelriNor.WebPortal.Components.Shared;
using VelriNor.WebPortal.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace VelriNor.WebPortal.Components.Pages;

/// <summary>
/// Lists the roles and edits their names, descriptions and permissions.
/// </summary>
[Route("/roles")]
[RequirePermission("users.manage")]
public class Roles : ComponentBase, IDisposable
{
    /// <summary>
    /// Passed to RpcMessages.Describe together with the exception whenever an action inside
    /// RunAsync fails.
    /// </summary>
    private const string Denied = "You don't have permission to manage roles.";

    /// <summary>
    /// Path data for the Icon component's Path parameter, used in the error banner and in both
    /// confirmation banners.
    /// </summary>
    private const string WarningIcon =
        "M12 9v4m-1.637-9.409L2.257 17.125a1.914 1.914 0 0 0 1.636 2.871h16.214a1.914 1.914 0 0 0 1.636-2.87L13.637 3.59a1.914 1.914 0 0 0-3.274 0M12 16h.01";

    /// <summary>
    /// Icon path for the status banner that reports a completed action.
    /// </summary>
    private const string CheckIcon =
        "M3 12a9 9 0 1 0 18 0a9 9 0 1 0-18 0M9 12l2 2l4-4";

    /// <summary>
    /// Icon path that marks built-in roles in the list and in the read-only note above the editor.
    /// </summary>
    private const string LockIcon =
        "M5 13a2 2 0 0 1 2-2h10a2 2 0 0 1 2 2v6a2 2 0 0 1-2 2H7a2 2 0 0 1-2-2zM11 16a1 1 0 1 0 2 0a1 1 0 1 0-2 0M8 11V7a4 4 0 1 1 8 0v4";

    /// <summary>
    /// Icon path for the empty state shown when the roles are loaded but no role is selected.
    /// </summary>
    private const string ShieldIcon =
        "M12 3a12 12 0 0 0 8.5 3a12 12 0 0 1-8.5 15a12 12 0 0 1-8.5-15a12 12 0 0 0 8.5-3M11 11a1 1 0 1 0 2 0a1 1 0 1 0-2 0m1 1v2.5";

    /// <summary>
    /// Its token goes to every Admin call. Dispose cancels it, and RunAsync's exception filter
    /// checks it so that failures after disposal do not write a banner.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Starts empty. LoadAsync fetches it only while Count is zero, so a catalog that arrives empty
    /// is requested again on every reload.
    /// </summary>
    private IReadOnlyList<PermissionInfoData> _catalog =
        Array.Empty<PermissionInfoData>();

    /// <summary>
    /// Null means the first load has not finished. While null, the list shows a skeleton and Create
    /// is disabled. OnInitializedAsync replaces null with an empty list after a failed load.
    /// </summary>
    private IReadOnlyList<RoleDetailData>? _roles;
    /// <summary>
    /// Null when no role is selected. Duplicate and Delete stay disabled then, and the delete and
    /// switch banners are not drawn.
    /// </summary>
    private RoleEditor? _editor;

    /// <summary>A role selected while the current one has unsaved edits, waiting on confirmation.</summary>
    private RoleDetailData? _pendingRole;
    /// <summary>
    /// Set by the header's Delete button and cleared by Cancel, DeleteAsync or Open. The banner
    /// appears only while an editor also exists.
    /// </summary>
    private bool _confirmDelete;
    /// <summary>
    /// True while RunAsync awaits a server call. It disables the action buttons so the same action
    /// cannot start twice.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Cleared at the start of each RunAsync. The Save, Create and Duplicate guards also set it
    /// directly, without going through RunAsync.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Success text for the info banner. A failure in RunAsync clears it, so a success message
    /// never sits beside the error it was followed by.
    /// </summary>
    private string? _status;

    [Inject]
    private IUserAdminClient Admin { get; set; } = default!;

    /// <summary>
    /// Header, then banners, then the two-column layout. The sequence numbers in each Render method
    /// are fixed literals in separate ranges, which lets the renderer diff frames reliably, so they
    /// must not be computed or reused.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        RenderHeader(builder);
        RenderBanners(builder);

        builder.OpenElement(90, "div");
        builder.AddAttribute(91, "class", "roles-layout");
        RenderList(builder);
        builder.AddMarkupContent(92, "\n");
        RenderEditor(builder);
        builder.CloseElement();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        // PageTitle sets the browser tab title from its child content.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent",
            (RenderFragment)(title => title.AddContent(2, "Roles · VelriNor")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n");

        builder.OpenComponent<PageHeader>(4);
        builder.AddComponentParameter(5, "Title", "Roles");
        builder.AddComponentParameter(6, "Subtitle", "What each role's users are allowed to do");
        // The Actions fragment is rendered inside PageHeader but reads this component's state each
        // time it is built.
        builder.AddAttribute(7, "Actions", (RenderFragment)(actions =>
        {
            actions.OpenElement(8, "button");
            actions.AddAttribute(9, "type", "button");
            actions.AddAttribute(10, "class", "btn btn-secondary");
            actions.AddAttribute(11, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, CreateAsync));
            // Creating needs the loaded list, because CreateAsync picks a free name from it.
            actions.AddAttribute(12, "disabled", _roles is null || _busy);
            actions.AddContent(13, "Create role");
            actions.CloseElement();
            actions.AddMarkupContent(14, "\n");

            actions.OpenElement(15, "button");
            actions.AddAttribute(16, "type", "button");
            actions.AddAttribute(17, "class", "btn btn-secondary");
            actions.AddAttribute(18, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, DuplicateAsync));
            // Duplicate works on the role being edited, so it needs an editor.
            actions.AddAttribute(19, "disabled", _editor is null || _busy);
            actions.AddContent(20, "Duplicate");
            actions.CloseElement();
            actions.AddMarkupContent(21, "\n");

            actions.OpenElement(22, "button");
            actions.AddAttribute(23, "type", "button");
            actions.AddAttribute(24, "class", "btn btn-ghost roles-danger");
            actions.AddAttribute(25, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmDelete = true; }));
            // Built-in roles open read-only, and the button is disabled for them, matching the
            // guard in DeleteAsync.
            actions.AddAttribute(26, "disabled", _editor is null || _editor.IsReadOnly || _busy);
            actions.AddContent(27, "Delete");
            actions.CloseElement();
        }));
        builder.CloseComponent();
    }

    private void RenderBanners(RenderTreeBuilder builder)
    {
        // The error and status banners can appear together. The delete and switch confirmations
        // follow them.
        if (_error is not null)
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "alert alert-danger");
            builder.AddAttribute(32, "role", "alert");
            builder.OpenComponent<Icon>(33);
            builder.AddComponentParameter(34, "Path", WarningIcon);
            builder.CloseComponent();
            builder.OpenElement(35, "span");
            builder.AddContent(36, _error);
            builder.CloseElement();
            builder.CloseElement();
        }

        if (_status is not null)
        {
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "alert alert-info");
            builder.AddAttribute(39, "role", "status");
            builder.OpenComponent<Icon>(40);
            builder.AddComponentParameter(41, "Path", CheckIcon);
            builder.CloseComponent();
            builder.OpenElement(42, "span");
            builder.AddContent(43, _status);
            builder.CloseElement();
            builder.CloseElement();
        }

        // The pattern captures the editor so the banner text and the delete button refer to the
        // same role.
        if (_confirmDelete && _editor is { } toDelete)
        {
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "alert alert-warning roles-confirm");
            builder.AddAttribute(46, "role", "alert");
            builder.OpenComponent<Icon>(47);
            builder.AddComponentParameter(48, "Path", WarningIcon);
            builder.CloseComponent();
            builder.AddMarkupContent(49, "\n");
            builder.OpenElement(50, "span");
            builder.AddContent(51, "Delete the role \"");
            builder.AddContent(52, toDelete.Role.Name);
            builder.AddContent(53, "\"? ");
            // Different warning when users hold the role. For a count of 3 it reads "It is
            // assigned to 3 users; the Server refuses until they have another role."
            builder.AddContent(54, toDelete.Role.UserCount > 0
                ? "It is assigned to " + UserCount(toDelete.Role.UserCount) +
                  "; the Server refuses until they have another role."
                : "This can't be undone.");
            builder.CloseElement();
            builder.AddMarkupContent(55, "\n");
            builder.OpenElement(56, "span");
            builder.AddAttribute(57, "class", "roles-confirm-actions");
            builder.OpenElement(58, "button");
            builder.AddAttribute(59, "type", "button");
            builder.AddAttribute(60, "class", "btn btn-danger btn-sm");
            builder.AddAttribute(61, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, DeleteAsync));
            // Only Delete is disabled while busy. Cancel stays usable because it only clears the
            // flag.
            builder.AddAttribute(62, "disabled", _busy);
            builder.AddContent(63, "Delete");
            builder.CloseElement();
            builder.AddMarkupContent(64, "\n");
            builder.OpenElement(65, "button");
            builder.AddAttribute(66, "type", "button");
            builder.AddAttribute(67, "class", "btn btn-ghost btn-sm");
            builder.AddAttribute(68, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmDelete = false; }));
            builder.AddContent(69, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Shown after Select deferred a switch because the current editor had unsaved edits. The
        // pattern captures both roles for the handlers.
        if (_pendingRole is { } pending && _editor is { } current)
        {
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "alert alert-warning roles-confirm");
            builder.AddAttribute(72, "role", "alert");
            builder.OpenComponent<Icon>(73);
            builder.AddComponentParameter(74, "Path", WarningIcon);
            builder.CloseComponent();
            builder.AddMarkupContent(75, "\n");
            builder.OpenElement(76, "span");
            builder.AddContent(77, "\"");
            builder.AddContent(78, current.Role.Name);
            builder.AddContent(79, "\" has unsaved changes.");
            builder.CloseElement();
            builder.AddMarkupContent(80, "\n");
            builder.OpenElement(81, "span");
            builder.AddAttribute(82, "class", "roles-confirm-actions");
            builder.OpenElement(83, "button");
            builder.AddAttribute(84, "type", "button");
            builder.AddAttribute(85, "class", "btn btn-secondary btn-sm");
            builder.AddAttribute(86, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => { Open(pending); }));
            builder.AddContent(87, "Discard and switch");
            builder.CloseElement();
            builder.AddMarkupContent(88, "\n");
            builder.OpenElement(93, "button");
            builder.AddAttribute(94, "type", "button");
            builder.AddAttribute(95, "class", "btn btn-ghost btn-sm");
            builder.AddAttribute(96, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => { _pendingRole = null; }));
            builder.AddContent(97, "Keep editing");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    private void RenderList(RenderTreeBuilder builder)
    {
        builder.OpenElement(100, "section");
        builder.AddAttribute(101, "class", "card roles-list");
        builder.AddAttribute(102, "aria-label", "Roles");

        // Before the first load finishes, a skeleton placeholder stands in for the list.
        if (_roles is null)
        {
            builder.AddMarkupContent(103,
                "<div class=\"card-body roles-loading\"><div class=\"skeleton skeleton-rows\" aria-label=\"Loading roles\"></div></div>");
        }
        else
        {
            builder.OpenElement(104, "ul");
            builder.AddAttribute(105, "class", "card-list");
            foreach (var role in _roles)
            {
                // When no editor exists, the comparison is against null, so no item is marked
                // selected.
                var selected = role.RoleId == _editor?.Role.RoleId;
                builder.OpenElement(106, "li");
                // Keying by RoleId keeps each list item matched to its role when a reload reorders
                // or removes roles.
                builder.SetKey(role.RoleId);
                builder.OpenElement(107, "button");
                builder.AddAttribute(108, "type", "button");
                // An unselected item gets "roles-item " with a trailing space, because
                // concatenating null adds nothing.
                builder.AddAttribute(109, "class", "roles-item " + (selected ? "is-selected" : null));
                // A null value makes Blazor omit the attribute, so only the selected item carries
                // aria-current.
                builder.AddAttribute(110, "aria-current", selected ? "true" : null);
                // The foreach variable is a fresh variable on each pass, so each button's lambda
                // selects its own role.
                builder.AddAttribute(111, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => { Select(role); }));
                builder.OpenElement(112, "span");
                builder.AddAttribute(113, "class", "card-row-main");
                builder.OpenElement(114, "span");
                builder.AddAttribute(115, "class", "card-row-title");
                builder.AddContent(116, role.Name);
                builder.CloseElement();
                builder.AddMarkupContent(117, "\n");
                builder.OpenElement(118, "span");
                builder.AddAttribute(119, "class", "card-row-sub");
                builder.AddContent(120, UserCount(role.UserCount));
                builder.CloseElement();
                builder.CloseElement();
                if (role.IsBuiltin)
                {
                    builder.OpenComponent<Icon>(121);
                    builder.AddComponentParameter(122, "Path", LockIcon);
                    builder.AddComponentParameter(123, "Label", "Built in");
                    builder.CloseComponent();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderEditor(RenderTreeBuilder builder)
    {
        builder.OpenElement(140, "section");
        builder.AddAttribute(141, "class", "card roles-editor");
        builder.AddAttribute(142, "aria-label", "Role editor");

        // With no editor, the empty state appears only once the list has loaded. During the first
        // load this section stays blank.
        if (_editor is null)
        {
            if (_roles is not null)
            {
                builder.OpenComponent<EmptyState>(143);
                builder.AddComponentParameter(144, "Icon", ShieldIcon);
                builder.AddComponentParameter(145, "Title", "No role selected");
                builder.AddComponentParameter(146, "Text", "Pick a role on the left, or create one.");
                builder.CloseComponent();
            }
        }
        else
        {
            // The render reads this local, while the input handlers below write through _editor,
            // so they act on whatever editor is current when the event fires.
            var editor = _editor;

            builder.OpenElement(147, "div");
            builder.AddAttribute(148, "class", "card-body form-stack roles-editor-body");

            if (editor.IsReadOnly)
            {
                builder.OpenElement(149, "div");
                builder.AddAttribute(150, "class", "alert alert-info");
                builder.AddAttribute(151, "role", "note");
                builder.OpenComponent<Icon>(152);
                builder.AddComponentParameter(153, "Path", LockIcon);
                builder.CloseComponent();
                builder.AddMarkupContent(154, "\n");
                builder.OpenElement(155, "span");
                builder.AddContent(156, "\"");
                builder.AddContent(157, editor.Role.Name);
                builder.AddContent(158,
                    "\" is built in: it always has every permission and can't be changed. Duplicate it to make an editable copy.");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(159, "div");
            builder.AddAttribute(160, "class", "field");
            builder.AddMarkupContent(161, "<label for=\"roles-name\">Name</label>\n");
            builder.OpenElement(162, "input");
            builder.AddAttribute(163, "id", "roles-name");
            builder.AddAttribute(164, "class", "input");
            // maxlength limits only what the browser lets the user type. SaveAsync itself checks
            // only that the name is not blank.
            builder.AddAttribute(165, "maxlength", "64");
            builder.AddAttribute(166, "disabled", editor.IsReadOnly);
            // This is hand-written two-way binding. The value is formatted for the input, each
            // input event writes the text back to the editor, and SetUpdatesAttributeName tells
            // the renderer that this event updates "value". Typing therefore changes IsDirty in
            // time for the next render.
            builder.AddAttribute(167, "value", BindConverter.FormatValue(editor.Name));
            builder.AddAttribute(168, "oninput", EventCallback.Factory.CreateBinder(
                this, value => _editor!.Name = value, editor.Name));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(169, "\n");

            builder.OpenElement(170, "div");
            builder.AddAttribute(171, "class", "field");
            builder.AddMarkupContent(172, "<label for=\"roles-description\">Description</label>\n");
            builder.OpenElement(173, "textarea");
            builder.AddAttribute(174, "id", "roles-description");
            builder.AddAttribute(175, "class", "textarea roles-description");
            builder.AddAttribute(176, "maxlength", "256");
            builder.AddAttribute(177, "disabled", editor.IsReadOnly);
            // Same manual binding as the name field, applied to the description.
            builder.AddAttribute(178, "value", BindConverter.FormatValue(editor.Description));
            builder.AddAttribute(179, "oninput", EventCallback.Factory.CreateBinder(
                this, value => _editor!.Description = value, editor.Description));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            // One section per permission group that the editor derives from the catalog.
            foreach (var group in editor.Groups)
            {
                RenderGroup(builder, editor, group);
            }

            builder.CloseElement();

            // Read-only roles get no footer, because there is nothing to save or discard.
            if (!editor.IsReadOnly)
            {
                builder.OpenElement(180, "footer");
                builder.AddAttribute(181, "class", "roles-footer");
                builder.OpenElement(182, "span");
                builder.AddAttribute(183, "class", "roles-dirty");
                builder.AddAttribute(184, "aria-live", "polite");
                // The aria-live region announces the change between the unsaved and saved wording
                // to screen readers.
                builder.AddContent(185, editor.IsDirty ? "Unsaved changes" : "All changes saved");
                builder.CloseElement();
                builder.AddMarkupContent(186, "\n");
                builder.OpenElement(187, "button");
                builder.AddAttribute(188, "type", "button");
                builder.AddAttribute(189, "class", "btn btn-ghost");
                builder.AddAttribute(190, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, Discard));
                // Discard and Save are enabled only while there are edits and no server call is
                // running.
                builder.AddAttribute(191, "disabled", !editor.IsDirty || _busy);
                builder.AddContent(192, "Discard");
                builder.CloseElement();
                builder.AddMarkupContent(193, "\n");
                builder.OpenElement(194, "button");
                builder.AddAttribute(195, "type", "button");
                builder.AddAttribute(196, "class", "btn btn-primary");
                builder.AddAttribute(197, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
                builder.AddAttribute(198, "disabled", !editor.IsDirty || _busy);
                builder.AddContent(199, "Save");
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    private void RenderGroup(RenderTreeBuilder builder, RoleEditor editor, PermissionGroup group)
    {
        // Decides the group button's label: "Clear all" when AllGranted reports the whole group as
        // granted, otherwise "Select all".
        var allGranted = editor.AllGranted(group);

        builder.OpenElement(200, "section");
        builder.AddAttribute(201, "class", "roles-group");
        builder.AddAttribute(202, "aria-label", group.Name);
        // Group sections are keyed by name, so group names are expected to be distinct within the
        // catalog.
        builder.SetKey(group.Name);

        builder.OpenElement(203, "div");
        builder.AddAttribute(204, "class", "roles-group-head");
        builder.OpenElement(205, "h3");
        builder.AddAttribute(206, "class", "roles-group-name");
        builder.AddContent(207, group.Name);
        builder.CloseElement();
        if (!editor.IsReadOnly)
        {
            var label = allGranted ? "Clear all" : "Select all";
            builder.OpenElement(208, "button");
            builder.AddAttribute(209, "type", "button");
            builder.AddAttribute(210, "class", "btn btn-ghost btn-sm");
            builder.AddAttribute(211, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => { _editor!.ToggleAll(group); }));
            builder.AddAttribute(212, "aria-label", label + " in " + group.Name);
            builder.AddContent(213, label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(214, "\n");

        builder.OpenElement(215, "ul");
        builder.AddAttribute(216, "class", "roles-permissions");
        foreach (var permission in group.Items)
        {
            builder.OpenElement(217, "li");
            builder.AddAttribute(218, "class", "roles-permission");
            // Keyed by permission code, which also builds the element id below. A code therefore
            // has to be unique on the page.
            builder.SetKey(permission.Code);

            builder.OpenElement(219, "label");
            builder.AddAttribute(220, "class", "toggle");
            builder.OpenElement(221, "input");
            builder.AddAttribute(222, "type", "checkbox");
            builder.AddAttribute(223, "role", "switch");
            builder.AddAttribute(224, "checked", editor.IsGranted(permission.Code));
            builder.AddAttribute(225, "disabled", editor.IsReadOnly);
            // Points at the hint span, whose id is built the same way from the code.
            builder.AddAttribute(226, "aria-describedby", "roles-desc-" + permission.Code);
            builder.AddAttribute(227, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(
                this, (ChangeEventArgs e) => { _editor!.Set(permission.Code, e.Value is true); }));
            builder.CloseElement();
            builder.AddMarkupContent(228, "\n<span class=\"toggle-track\"></span>\n");
            builder.OpenElement(229, "span");
            builder.AddAttribute(230, "class", "roles-permission-name");
            builder.AddContent(231, permission.DisplayName);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(232, "\n");

            builder.OpenElement(233, "span");
            builder.AddAttribute(234, "class", "field-hint");
            builder.AddAttribute(235, "id", "roles-desc-" + permission.Code);
            builder.AddContent(236, permission.Description);
            builder.AddContent(237, " ");
            builder.OpenElement(238, "span");
            builder.AddAttribute(239, "class", "mono roles-code");
            builder.AddContent(240, permission.Code);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Runs once. Actions after the first load refresh through LoadAsync.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Nothing is loaded while the page is prerendered; the interactive
        // render loads the roles.
        if (!RendererInfo.IsInteractive)
        {
            return;
        }

        // A lambda is used because LoadAsync has an optional parameter, so its method group cannot
        // convert to Func<Task>.
        await RunAsync(() => LoadAsync(), "load roles");

        // A failed load leaves an empty list rather than a loading placeholder;
        // the failure itself is shown as a banner.
        _roles ??= Array.Empty<RoleDetailData>();
    }

    /// <summary>"1 user" or "4 users", for a role's count and its delete confirmation.</summary>
    private static string UserCount(int count) => count == 1
        ? "1 user"
        : $"{count} users";

    /// <summary>
    /// Reloads the list and the catalog and rebuilds the editor, keeping the
    /// role with <paramref name="selectRoleId"/> selected when it still exists
    /// and otherwise the first role. The caller is responsible for any
    /// confirmation and for clearing <c>_status</c>, because it knows why the
    /// editor is being rebuilt.
    /// <para>
    /// Runs inside <see cref="RunAsync"/>, so a failure leaves the page with
    /// its <c>_error</c>.
    /// </para>
    /// </summary>
    private async Task LoadAsync(string? selectRoleId = null)
    {
        // The catalog is fetched once and reused, and every RoleEditor built afterwards receives
        // it.
        if (_catalog.Count == 0)
        {
            _catalog = await Admin.ListPermissionCatalogAsync(_cts.Token);
        }

        _roles = await Admin.ListRolesAsync(_cts.Token);

        // The role to select is chosen in this order: the requested id, then the role already
        // open, then the first role. For example, after a delete the ids match nothing, so the
        // first remaining role opens.
        var role = _roles.FirstOrDefault(r =>
                       r.RoleId == (selectRoleId ?? _editor?.Role.RoleId))
                   ?? _roles.FirstOrDefault();

        // A new editor is built from the fresh server data, which drops any unsaved edits. With no
        // roles at all, the editor becomes null and the empty state shows.
        _editor = role is null ? null : new RoleEditor(role, _catalog);
    }

    /// <summary>
    /// Selects a role, asking first when the current one has unsaved edits.
    /// Selecting the role that is already open does nothing, so it is not
    /// reloaded and any pending discard prompt is left standing.
    /// </summary>
    private void Select(RoleDetailData role)
    {
        if (role.RoleId == _editor?.Role.RoleId)
        {
            return;
        }

        // A dirty editor is not replaced. The role waits in _pendingRole, and the banner asks
        // whether to discard the edits.
        if (_editor?.IsDirty == true)
        {
            _pendingRole = role;
            return;
        }

        Open(role);
    }

    /// <summary>Makes <paramref name="role"/> the editor's role, discarding any pending confirmation.</summary>
    private void Open(RoleDetailData role)
    {
        // Clearing both prompts and the status keeps banners about the previous role from
        // lingering over the new one.
        _pendingRole = null;
        _confirmDelete = false;
        _status = null;
        _editor = new RoleEditor(role, _catalog);
    }

    /// <summary>Reverts the editor's unsaved edits.</summary>
    private void Discard()
    {
        // The editor reverts its own edits. The status is cleared because it may describe an
        // earlier save.
        _editor?.Discard();
        _status = null;
    }

    /// <summary>
    /// Saves the role's name and description and its permission set, each
    /// only when it changed, then reloads with the role still selected.
    /// </summary>
    private async Task SaveAsync()
    {
        // The pattern returns early when there is no editor or nothing changed, and binds a
        // non-null editor for the steps below.
        if (_editor is not { IsDirty: true } editor)
        {
            return;
        }

        // This check runs before RunAsync, so no server call is made, _busy stays false and the
        // earlier _error is simply overwritten.
        if (string.IsNullOrWhiteSpace(editor.Name))
        {
            _error = "The role needs a name.";
            return;
        }

        // The id is copied first because LoadAsync replaces _editor, and the reload needs the id
        // to select the same role.
        var roleId = editor.Role.RoleId;
        await RunAsync(async () =>
        {
            // Each server call is made only when its part changed. If the permission call throws
            // after the details were updated, the steps below are skipped and the editor stays
            // dirty with all its edits.
            if (editor.DetailsChanged)
            {
                await Admin.UpdateRoleAsync(
                    roleId, editor.Name.Trim(), editor.Description.Trim(), _cts.Token);
            }

            if (editor.PermissionsChanged)
            {
                await Admin.SetRolePermissionsAsync(
                    roleId, editor.GrantedCodes, _cts.Token);
            }

            // The status is set before the reload. If the reload fails, RunAsync clears it and
            // shows the error instead.
            _status = $"Saved \"{editor.Name.Trim()}\".";
            // A switch prompt raised before the save no longer applies, because the reload
            // rebuilds the editor.
            _pendingRole = null;
            await LoadAsync(selectRoleId: roleId);
        }, "save the role");
    }

    /// <summary>Creates a role with no permissions under the first free "New role" name and selects it.</summary>
    private async Task CreateAsync()
    {
        // The reload at the end would replace the editor, so unsaved edits would be lost without
        // this check.
        if (_editor?.IsDirty == true)
        {
            _error = "Save or discard the changes to the current role first.";
            return;
        }

        // Each candidate is checked against the list already on screen, so
        // the new role does not clash with an existing name.
        var name = "New role";
        // Names are compared case-insensitively. If "New role" and "New role 2" exist, the loop
        // tries "New role 2", then settles on "New role 3". With no list loaded, the condition is
        // false and "New role" is used.
        for (var n = 2;
             _roles?.Any(r => string.Equals(r.Name, name,
                 StringComparison.OrdinalIgnoreCase)) == true;
             n++)
        {
            name = $"New role {n}";
        }

        await RunAsync(async () =>
        {
            // Created with no permissions and selected, so they can be chosen
            // straight away.
            var roleId = await Admin.CreateRoleAsync(
                name, string.Empty, Array.Empty<string>(), _cts.Token);
            _status = $"Created \"{name}\". Choose its permissions, then Save.";
            await LoadAsync(selectRoleId: roleId);
        }, "create a role");
    }

    /// <summary>Duplicates the role being edited, keeping its permissions.</summary>
    private async Task DuplicateAsync()
    {
        if (_editor is not { } editor)
        {
            return;
        }

        // The server copies the stored role, not the editor's edits, so pending edits would
        // silently be left out of the copy.
        if (editor.IsDirty)
        {
            _error = "Save or discard the changes to the current role first.";
            return;
        }

        await RunAsync(async () =>
        {
            var roleId = await Admin.DuplicateRoleAsync(editor.Role.RoleId, _cts.Token);
            // The status uses Role.Name, the stored name, which matches what was copied.
            _status = $"Duplicated \"{editor.Role.Name}\".";
            await LoadAsync(selectRoleId: roleId);
        }, "duplicate the role");
    }

    /// <summary>Deletes the role being edited, once the deletion was confirmed.</summary>
    private async Task DeleteAsync()
    {
        // The confirmation is hidden first, so it goes away even when the guard below returns.
        _confirmDelete = false;

        // This repeats the button's disabled rule, because the handler can still be reached while
        // the editor is read-only.
        if (_editor is not { } editor || editor.IsReadOnly)
        {
            return;
        }

        await RunAsync(async () =>
        {
            await Admin.DeleteRoleAsync(editor.Role.RoleId, _cts.Token);
            _status = $"Deleted \"{editor.Role.Name}\".";
            // The editor is cleared before reloading, so nothing points at the removed role even
            // if the reload fails. On success, LoadAsync opens the first remaining role.
            _editor = null;
            await LoadAsync();
        }, "delete the role");
    }

    /// <summary>
    /// Shows errors as a banner rather than as exceptions reaching the render
    /// tree, described by <see cref="RpcMessages"/>.
    /// </summary>
    private async Task RunAsync(Func<Task> action, string what)
    {
        // Blazor re-renders at the handler's first awaited yield, so the buttons show as disabled
        // while the action is in flight.
        _busy = true;
        _error = null;
        try
        {
            await action();
        }
        catch (Exception ex) when (!_cts.IsCancellationRequested)
        {
            _status = null;
            _error = $"Could not {what}: " +
                     RpcMessages.Describe(ex, Denied);
        }
        finally
        {
            // Runs on success, on a caught failure and on an uncaught one, so the buttons always
            // re-enable.
            _busy = false;
        }
    }

    public void Dispose()
    {
        // Cancelling first lets any in-flight Admin call observe the token before the source is
        // disposed.
        _cts.Cancel();
        _cts.Dispose();
    }
}
