namespace VelriNor.Server.Application.Auth;

/// <summary>
/// JWT claim names for this server's access tokens. Shared, server-internal vocabulary.
/// </summary>
public static class AuthClaims
{
    /// <summary>
    /// Issued tokens carry this literal name; changing it breaks checks on tokens already issued.
    /// </summary>
    public const string PasswordChangeRequired = "pwd_change_required";
}
