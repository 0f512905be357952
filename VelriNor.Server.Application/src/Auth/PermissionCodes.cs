/*
 * Holds the permission code strings in dotted area.action form, with All listing the nine codes in
 * a fixed order.
 */
namespace VelriNor.Server.Application.Auth;

public static class PermissionCodes
{
    public const string ComputersView = "computers.view";
    public const string ComputersRemoteControl = "computers.remote_control";
    public const string ComputersFileTransfer = "computers.file_transfer";
    public const string ComputersExecuteCommand = "computers.execute_command";
    public const string DeploymentsExecute = "deployments.execute";
    public const string UsersManage = "users.manage";
    public const string LicensingManage = "licensing.manage";
    public const string AlertsManage = "alerts.manage";
    public const string ServerManage = "server.manage";

    /// <summary>
    /// PermissionCatalog.All maps this list through Describe, so this order is the listing order,
    /// and a constant left out of this list is missing from that listing.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        ComputersView,
        ComputersRemoteControl,
        ComputersFileTransfer,
        ComputersExecuteCommand,
        DeploymentsExecute,
        UsersManage,
        LicensingManage,
        AlertsManage,
        ServerManage,
    ];
}
