namespace VelriNor.WebPortal.Auth;

/// <summary>
/// The outcome of a <see cref="PortalSignIn.SignInAsync"/> call.
/// </summary>
/// <param name="Success">Whether the sign-in produced an authenticated session.</param>
/// <param name="Error">
/// The message to show the operator on a failed attempt; <see langword="null"/> when
/// sign-in succeeded.
/// </param>
/// <param name="MustChangePassword">
/// Whether the account is flagged for a mandatory password change, read from the login
/// response or the access token.
/// </param>
/// <param name="RateLimited">
/// Whether the attempt was refused by the login rate limit, as distinct from a failed
/// credential.
/// </param>
public sealed record PortalSignInResult(
    bool Success,
    string? Error,
    bool MustChangePassword = false,
    bool RateLimited = false);
