using VelriNor.Console.Services;

namespace VelriNor.WebPortal.Services;

/// <summary>A top-bar entry — a route, its label/icon. <see cref="Permission"/> is the permission code tied to the
/// entry, <see cref="DisabledNote"/> an optional note for it, and <see cref="Feature"/> the feature it belongs to.</summary>
public sealed record NavItem(
    string Href,
    string Label,
    string Icon,
    string? Permission = null,
    string? DisabledNote = null,
    string? Feature = null);

/// <summary>Permissions grouped under their subsystem heading (Account, Users, Roles, Design…).</summary>
public sealed record PermissionGroup(string Name, IReadOnlyList<PermissionInfoData> Items);

/// <summary>Working state for the Roles page: the checked codes for one role plus its Name and Description, with
/// dirty tracking, so Save Changes / Discard behave the same for the grants and the details. A built-in role is
/// read-only: its grants can't be changed and it never counts as dirty.</summary>
public sealed class RoleEditor
{
    private readonly HashSet<string> _granted;

    public RoleEditor(RoleDetailData role, IReadOnlyList<PermissionInfoData> catalog)
    {
        Role = role;
        Groups = catalog.GroupBy(p => p.Group)
            .Select(g => new PermissionGroup(g.Key, g.ToList()))
            .ToList();
        _granted = role.PermissionCodes.ToHashSet(StringComparer.Ordinal);

        Name = role.Name;
        Description = role.Description;
    }

    public RoleDetailData Role { get; }
    public IReadOnlyList<PermissionGroup> Groups { get; }
    public bool IsReadOnly => Role.IsBuiltin;
    public string Name { get; set; }
    public string Description { get; set; }

    public bool IsGranted(string code) => _granted.Contains(code);

    public void Set(string code, bool granted)
    {
        if (IsReadOnly) return;

        if (granted) _granted.Add(code); else _granted.Remove(code);
    }

    /// <summary>True when every permission in the group is on.</summary>
    public bool AllGranted(PermissionGroup group) => group.Items.All(p => _granted.Contains(p.Code));

    /// <summary>Turn the whole group on — or, when it's already all on, off — without touching the other groups.</summary>
    public void ToggleAll(PermissionGroup group)
    {
        bool grant = !AllGranted(group);
        foreach (PermissionInfoData p in group.Items) Set(p.Code, grant);
    }

    public IReadOnlyList<string> GrantedCodes => Groups.SelectMany(g => g.Items).Select(p => p.Code)
        .Where(_granted.Contains).ToList();

    /// <summary>True when the Name or Description no longer match what the Role holds.</summary>
    public bool DetailsChanged => Name.Trim() != Role.Name || Description.Trim() != Role.Description;

    /// <summary>True when the ticked permissions no longer match the Role.</summary>
    public bool PermissionsChanged
        => !Role.PermissionCodes.ToHashSet(StringComparer.Ordinal).SetEquals(GrantedCodes);

    /// <summary>True when Save Changes would do anything: the details or the grants moved.</summary>
    public bool IsDirty => !IsReadOnly && (DetailsChanged || PermissionsChanged);

    /// <summary>Put every checkbox back to the last saved state — details and grants both.</summary>
    public void Discard()
    {
        Name = Role.Name;
        Description = Role.Description;
        _granted.Clear();
        _granted.UnionWith(Role.PermissionCodes);
    }
}

/// <summary>Turns a failed gRPC call into text for a page: a permission-denied call shows the caller's own wording
/// instead of the raw gRPC error text. <see cref="IsPermissionDenied"/> is the signal; the caller decides how to
/// word the denial.</summary>
public static class RpcMessages
{
    public static bool IsPermissionDenied(Exception ex)
        => ex is Grpc.Core.RpcException { StatusCode: Grpc.Core.StatusCode.PermissionDenied };

    /// <summary>The message for a failed call: <paramref name="denied"/> for a permission denial, a plain line when
    /// the Server can't be reached, otherwise the gRPC status detail or the exception's own message.</summary>
    public static string Describe(Exception ex, string denied) => ex switch
    {
        Grpc.Core.RpcException { StatusCode: Grpc.Core.StatusCode.PermissionDenied } => denied,
        Grpc.Core.RpcException { StatusCode: Grpc.Core.StatusCode.Unavailable } =>
            "The Server isn't reachable right now. Try again in a moment.",
        Grpc.Core.RpcException r => string.IsNullOrWhiteSpace(r.Status.Detail)
            ? r.StatusCode.ToString() : r.Status.Detail,
        _ => ex.Message,
    };
}

/// <summary>The Console's theme and sidebar preferences, read from plain cookies. Absent — a first visit — the
/// Console opens dark with the sidebar expanded.</summary>
public sealed record UiPreferences(string Theme, bool SidebarCollapsed)
{
    public const string ThemeCookie = "bradanex-theme";
    public const string SidebarCookie = "bradanex-sidebar";
    public const string Dark = "dark";
    public const string Light = "light";

    public static readonly UiPreferences Default = new(Dark, false);

    public static UiPreferences FromCookies(Microsoft.AspNetCore.Http.IRequestCookieCollection cookies)
        => new(string.Equals(cookies[ThemeCookie], Light, StringComparison.OrdinalIgnoreCase) ? Light : Dark,
            cookies[SidebarCookie] == "1");
}

/// <summary>A <see cref="ToastService"/> entry: an id, its message and its kind.</summary>
public sealed record Toast(Guid Id, string Message, ToastKind Kind);

/// <summary>Holds the notifications currently on screen. Each one closes on its own after a while — longer for a
/// danger notice — unless it's dismissed first.</summary>
public sealed class ToastService
{
    private readonly List<Toast> _toasts = new();

    public IReadOnlyList<Toast> Toasts => _toasts;

    public event Action? Changed;

    public void Show(string message, ToastKind kind = ToastKind.Info, TimeSpan? duration = null)
    {
        var toast = new Toast(Guid.NewGuid(), message, kind);
        _toasts.Add(toast);
        Changed?.Invoke();
        _ = DismissLaterAsync(toast.Id, duration ?? TimeSpan.FromSeconds(kind == ToastKind.Danger ? 8 : 5));
    }

    public void Dismiss(Guid id)
    {
        if (_toasts.RemoveAll(t => t.Id == id) > 0) Changed?.Invoke();
    }

    private async Task DismissLaterAsync(Guid id, TimeSpan delay)
    {
        await Task.Delay(delay);
        Dismiss(id);
    }
}

/// <summary>Serves console settings built from the configured <see cref="WebPortalOptions.ServerAddress"/> and
/// <see cref="WebPortalOptions.ServerCertificatePin"/>; saving does nothing.</summary>
public sealed class WebConsoleSettingsStore : IConsoleSettingsStore
{
    private readonly ConsoleSettings _settings;
    public WebConsoleSettingsStore(Microsoft.Extensions.Options.IOptions<WebPortalOptions> options)
        => _settings = new ConsoleSettings
        {
            ServerAddress = options.Value.ServerAddress,
            TrustedServerPins = options.Value.ServerCertificatePin is { Length: > 0 } pin ? [pin] : [],
        };
    public ConsoleSettings Load() => _settings;
    public void Save(ConsoleSettings settings) { }
}
