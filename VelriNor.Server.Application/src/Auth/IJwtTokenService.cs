namespace VelriNor.Server.Application.Auth;

using VelriNor.Server.Domain;

/// <summary>
/// Issues access tokens for an authenticated user. A <see cref="User"/> carrying
/// <see cref="User.MustChangePassword"/> gets a token confined to password change
/// (<see cref="AuthClaims.PasswordChangeRequired"/> claim).
/// </summary>
public interface IJwtTokenService
{
    /// <summary>
    /// Permissions are passed in rather than looked up, so callers fetch them with
    /// GetPermissionCodesAsync first.
    /// </summary>
    AccessTokenResult CreateAccessToken(User user, IReadOnlyList<string> permissions);
}
