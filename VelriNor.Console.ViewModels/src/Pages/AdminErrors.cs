using VelriNor.Console.ViewModels.Sessions;

namespace VelriNor.Console.ViewModels.Pages;

/// <summary>The line the Users, Roles and Licensing pages show for a failed call, worded as the portal's pages word it.</summary>
internal static class AdminErrors
{
    public static string Describe(Exception ex, string action) => SessionErrors.IsDenied(ex)
        ? $"You don't have permission to {action}."
        : $"Could not {action}: {SessionErrors.Describe(ex)}";
}
