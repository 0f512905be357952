namespace VelriNor.Server.Application.Auth;

/// <summary>Successful authentication — short-lived access JWT plus a rotating refresh token.</summary>
/// <param name="MustChangePassword">
/// True when the account's password was set by the server rather than chosen by its holder,
/// so the portal forces a change before letting them through.
/// </param>
public record AuthResultDto(
    string AccessToken,
    string RefreshToken,
    DateTimeOffset AccessTokenExpiresAt,
    string DisplayName,
    bool MustChangePassword = false);
