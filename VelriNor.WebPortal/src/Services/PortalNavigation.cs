namespace VelriNor.WebPortal.Services;

/// <summary>
/// The portal's navigation catalogue: each entry's route, label, icon, the permission that shows it
/// and the licence feature that opens it. The licence gate asks it which feature a path belongs to.
/// </summary>
public static class PortalNavigation
{
    /// <summary>
    /// Hrefs are lower-case paths with no leading slash. The empty href is the dashboard. Entries
    /// with no Feature need no licence feature to open.
    /// </summary>
    public static IReadOnlyList<NavItem> Items { get; } =
    [
        new("", "Dashboard", "M5 4h4a1 1 0 0 1 1 1v6a1 1 0 0 1-1 1H5a1 1 0 0 1-1-1V5a1 1 0 0 1 1-1m0 12h4a1 1 0 0 1 1 1v2a1 1 0 0 1-1 1H5a1 1 0 0 1-1-1v-2a1 1 0 0 1 1-1m10-4h4a1 1 0 0 1 1 1v6a1 1 0 0 1-1 1h-4a1 1 0 0 1-1-1v-6a1 1 0 0 1 1-1m0-8h4a1 1 0 0 1 1 1v2a1 1 0 0 1-1 1h-4a1 1 0 0 1-1-1V5a1 1 0 0 1 1-1"),
        new("computers", "Computers", "M3 4a1 1 0 0 1 1-1h16a1 1 0 0 1 1 1v10a1 1 0 0 1-1 1H4a1 1 0 0 1-1-1zM7 20h10M9 16v4m6-4v4", "computers.view", Feature: "monitoring"),
        new("monitoring", "Monitoring", "M3 12h4l3 8l4-16l3 8h4", "computers.view", Feature: "monitoring"),
        new("remote-sessions", "Remote sessions", "M3 5a1 1 0 0 1 1-1h16a1 1 0 0 1 1 1v10a1 1 0 0 1-1 1H4a1 1 0 0 1-1-1zm4 15h10m-8-4v4m6-4v4", "computers.remote_control",
            DisabledNote: "Start a session from a computer's page", Feature: "remote_control"),
        new("chat", "Chat", "M8 9h8m-8 4h6m4-9a3 3 0 0 1 3 3v8a3 3 0 0 1-3 3h-5l-5 3v-3H6a3 3 0 0 1-3-3V7a3 3 0 0 1 3-3z", "computers.remote_control", Feature: "chat_calls"),
        new("deployments", "Deployments", "M12 15V4m0 0L7.5 8.5M12 4l4.5 4.5M5 20h14", "deployments.execute", Feature: "deployments"),
        new("inventory", "Inventory", "m12 3l8 4.5v9L12 21l-8-4.5v-9zm0 9l8-4.5M12 12v9m0-9L4 7.5", "computers.view", Feature: "inventory"),
        new("policies", "Policies", "M11.46 20.846A12 12 0 0 1 3.5 6A12 12 0 0 0 12 3a12 12 0 0 0 8.5 3a12 12 0 0 1-.09 7.06M15 19l2 2l4-4", "computers.view", Feature: "policies_alerts"),
        new("reports", "Reports", "M14 3v4a1 1 0 0 0 1 1h4M6 21a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h8l5 5v11a2 2 0 0 1-2 2zm3-4v-5m3 5v-3m3 3v-7", "computers.view", Feature: "monitoring"),
        new("users", "Users", "M9 7a4 4 0 1 0 8 0a4 4 0 1 0-8 0M3 21v-2a4 4 0 0 1 4-4h4a4 4 0 0 1 4 4v2", "users.manage"),
        new("roles", "Roles", "M12 3l8 4v5c0 5-3.5 8-8 9c-4.5-1-8-4-8-9V7z", "users.manage"),
        new("licensing", "Licensing", "m16.555 3.843l3.602 3.602a2.877 2.877 0 0 1 0 4.069l-2.643 2.643a2.877 2.877 0 0 1-4.069 0l-.301-.301l-6.558 6.558a2 2 0 0 1-1.239.578L5.172 21H4a1 1 0 0 1-.993-.883L3 20v-1.172a2 2 0 0 1 .467-1.284l.119-.13L4 17h2v-2h2v-2l2.144-2.144l-.301-.301a2.877 2.877 0 0 1 0-4.069l2.643-2.643a2.877 2.877 0 0 1 4.069 0M15 9h.01"),
        new("settings", "Settings", "M10.325 4.317c.426-1.756 2.924-1.756 3.35 0a1.724 1.724 0 0 0 2.573 1.066c1.543-.94 3.31.826 2.37 2.37a1.724 1.724 0 0 0 1.065 2.572c1.756.426 1.756 2.924 0 3.35a1.724 1.724 0 0 0-1.066 2.573c.94 1.543-.826 3.31-2.37 2.37a1.724 1.724 0 0 0-2.572 1.065c-.426 1.756-2.924 1.756-3.35 0a1.724 1.724 0 0 0-2.573-1.066c-1.543.94-3.31-.826-2.37-2.37a1.724 1.724 0 0 0-1.065-2.572c-1.756-.426-1.756-2.924 0-3.35a1.724 1.724 0 0 0 1.066-2.573c-.94-1.543.826-3.31 2.37-2.37c1 .608 2.296.07 2.572-1.065M9 12a3 3 0 1 0 6 0a3 3 0 0 0-6 0"),
        new("support", "Support", "M3 12a9 9 0 1 0 18 0a9 9 0 1 0-18 0m9 5v.01M12 13.5a1.5 1.5 0 0 1 1-1.5a2.6 2.6 0 1 0-3-4"),
    ];

    /// <summary>Routes outside the menu that carry a feature of their own.</summary>
    private static readonly (string Path, string Feature)[] ExtraFeatures =
    [
        ("remote", "remote_control"),
        ("settings/server", "server_settings"),
    ];

    /// <summary>The menu entry a path belongs to (its own or its parent's), or <c>null</c>.</summary>
    public static NavItem? Find(string relativePath)
    {
        // Of the entries covering the path, the longest href wins. A nested path such as
        // "computers/42/inventory" resolves to its top-level entry, "computers".
        var path = Normalize(relativePath);
        return Items
            .Where(i => Covers(i.Href, path))
            .OrderByDescending(i => i.Href.Length)
            .FirstOrDefault();
    }

    /// <summary>The licence feature that opens a path, or <c>null</c> when it needs none.</summary>
    public static string? FeatureFor(string relativePath)
    {
        var path = Normalize(relativePath);
        // Extra routes are checked before the menu. That way "settings/server" needs
        // server_settings even though the Settings entry needs none. "remote" has no menu entry of
        // its own.
        var extra = ExtraFeatures
            .Where(e => Covers(e.Path, path))
            .OrderByDescending(e => e.Path.Length)
            .Select(e => e.Feature)
            .FirstOrDefault();
        // The path is already normalised; Normalize gives the same result when Find runs it again.
        return extra ?? Find(path)?.Feature;
    }

    /// <summary>The upgrade page explaining <paramref name="feature"/>.</summary>
    public static string UpgradeHref(string feature) => "upgrade?feature=" + Uri.EscapeDataString(feature);

    private static string Normalize(string relativePath)
    {
        // The query and fragment are cut before the slashes are trimmed, so "/Computers/?tab=2"
        // becomes "computers".
        var end = relativePath.IndexOfAny(['?', '#']);
        var path = end < 0 ? relativePath : relativePath[..end];
        return path.Trim('/').ToLowerInvariant();
    }

    /// <summary>
    /// A match needs a whole segment, so "computersx" is not under "computers". The empty href
    /// covers only the root; otherwise the dashboard would cover every path.
    /// </summary>
    private static bool Covers(string href, string path) =>
        href.Length == 0
            ? path.Length == 0
            : path == href || path.StartsWith(href + "/", StringComparison.Ordinal);
}
