namespace VelriNor.Server.Application.Auth;

/// <summary>
/// Display labels for each permission code so the UI can present something friendlier than the raw dotted
/// identifier. A code missing from the catalog still gets an entry — it just falls back to the raw
/// code as its label — so adding a new code to <see cref="PermissionCodes"/> never breaks the listing.
/// </summary>
public record PermissionCatalogEntry(string Code, string Group, string DisplayName, string Description);

public static class PermissionCatalog
{
    /// <summary>
    /// Follows the order of PermissionCodes.All and builds a new list on every read.
    /// </summary>
    public static IReadOnlyList<PermissionCatalogEntry> All => PermissionCodes.All
        .Select(Describe)
        .ToList();

    /// <summary>
    /// An unlisted code gets a derived group, its raw code as label and an empty description;
    /// "reports.export" becomes group "Reports", label "reports.export". A null code throws from
    /// TryGetValue.
    /// </summary>
    public static PermissionCatalogEntry Describe(string code)
        => Known.TryGetValue(code, out var entry) ? entry : new PermissionCatalogEntry(code, ToGroup(code), code, string.Empty);

    private static string ToGroup(string code)
    {
        // A code with no dot uses the whole code as its head.
        var head = code.Split('.')[0];
        // An empty head, as in ".x", falls back to "Other"; otherwise only the first letter is
        // upper-cased.
        return head.Length == 0 ? "Other" : char.ToUpperInvariant(head[0]) + head[1..];
    }

    /// <summary>
    /// ToDictionary throws on a repeated code, which would fail this type's static initialisation
    /// and every call into it.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, PermissionCatalogEntry> Known = new[]
    {
        new PermissionCatalogEntry(PermissionCodes.ComputersView, "Computers", "View computers", "See the fleet, inventory, monitoring and dashboards."),
        new PermissionCatalogEntry(PermissionCodes.ComputersRemoteControl, "Computers", "Remote control", "Start remote desktop sessions, voice calls and chat with users."),
        new PermissionCatalogEntry(PermissionCodes.ComputersFileTransfer, "Computers", "Transfer files", "Browse, upload and download files on managed computers."),
        new PermissionCatalogEntry(PermissionCodes.ComputersExecuteCommand, "Computers", "Run commands", "Open terminals, run commands and send power actions to computers."),
        new PermissionCatalogEntry(PermissionCodes.DeploymentsExecute, "Deployments", "Run deployments", "Upload packages and deploy software or scripts to computers."),
        new PermissionCatalogEntry(PermissionCodes.AlertsManage, "Monitoring", "Manage alerts", "Acknowledge alerts and edit alert policies."),
        new PermissionCatalogEntry(PermissionCodes.UsersManage, "Administration", "Manage users and roles", "Create, edit and delete console accounts and roles. Grants full control over access."),
        new PermissionCatalogEntry(PermissionCodes.LicensingManage, "Administration", "Manage licensing", "Apply license keys and view the license history and installation id."),
        new PermissionCatalogEntry(PermissionCodes.ServerManage, "Administration", "Manage the server", "Change server ports, certificate, enrollment token, backups, retention and agent settings. Default organisation only."),
    }.ToDictionary(e => e.Code);
}
