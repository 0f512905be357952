using VelriNor.Console.Services;

namespace VelriNor.Console.ViewModels.Pages;

/// <summary>What UserEditDialog submits; <see cref="Password"/> is null to have the server generate one (and when editing).</summary>
public sealed record UserForm(string Email, string DisplayName, RoleData Role, string? Password);

/// <summary>What a submitted form came to: the temporary password to show once, or the error that keeps the dialog open.</summary>
public sealed record UserActionResult(string? TemporaryPassword, string? Error);
