using MediatR;

namespace VelriNor.Server.Application.Auth;

/// <summary>
/// Thrown when an authenticated password change can't go ahead. The message is safe to show
/// the user verbatim.
/// </summary>
public class PasswordChangeRejectedException(string message) : Exception(message);

/// <summary>
/// A signed-in user sets their own password, proving the current one.
/// </summary>
public record ChangePasswordCommand(
    Guid UserId,
    Guid TenantId,
    string CurrentPassword,
    string NewPassword) : IRequest<AuthResultDto>;
