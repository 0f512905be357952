/*
 * Immutable record describing one permission by code, group, display name and description.
 */
namespace VelriNor.Console.Services;

public record PermissionInfoData(
    string Code,
    string Group,
    string DisplayName,
    string Description);
