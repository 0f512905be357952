/*
 * Immutable record describing a role, its user count and its granted permission codes.
 */
namespace VelriNor.Console.Services;

public record RoleDetailData(
    string RoleId,
    string Name,
    string? Description,
    bool IsBuiltin,
    int UserCount,
    IReadOnlyList<string> PermissionCodes);
