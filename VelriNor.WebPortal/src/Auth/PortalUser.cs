using VelriNor.Console.Services;
using System;

namespace VelriNor.WebPortal.Auth;

/// <summary>
/// Reads the operator's identity out of the session's access token (JWT).
/// </summary>
public sealed class PortalUser
{
    private readonly ISessionState _session;
    private string? _parsedToken;
    private AccessTokenInfo _info;

    public PortalUser(ISessionState session)
    {
        _session = session;
        _info = AccessTokenInfo.Empty;
    }

    /// <summary>
    /// The token is parsed only when the token string changes under an ordinal comparison. A null
    /// token at start matches the null _parsedToken and returns Empty without parsing.
    /// </summary>
    private AccessTokenInfo Info
    {
        get
        {
            var token = _session.AccessToken;
            if (!string.Equals(token, _parsedToken, StringComparison.Ordinal))
            {
                _info = AccessTokenInfo.Parse(token);
                _parsedToken = token;
            }

            return _info;
        }
    }

    public bool IsSignedIn => _session.IsAuthenticated;

    /// <summary>
    /// The session's own name is preferred, then the token's, then the email. The email can be
    /// empty.
    /// </summary>
    public string DisplayName => _session.DisplayName is { Length: > 0 } name
        ? name
        : Info.DisplayName ?? Email;

    public string Email => Info.Email ?? string.Empty;

    public bool MustChangePassword => Info.MustChangePassword;

    /// <summary>
    /// Whether the operator holds <paramref name="permission"/>, read from the session's
    /// permission claims. A <see langword="null"/> permission is always held.
    /// </summary>
    /// <param name="permission">The permission name to test.</param>
    /// <returns>Whether the operator holds <paramref name="permission"/>.</returns>
    public bool Has(string? permission) =>
        permission is null || Info.Permissions.Contains(permission);

    /// <summary>
    /// "Ada Lovelace" gives "AL", "ada" gives "A", and an empty or all-space name gives "?". Middle
    /// names are skipped.
    /// </summary>
    public string Initials
    {
        get
        {
            var parts = DisplayName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return parts.Length switch
            {
                0 => "?",
                1 => parts[0][..1].ToUpperInvariant(),
                _ => (parts[0][..1] + parts[^1][..1]).ToUpperInvariant(),
            };
        }
    }
}
