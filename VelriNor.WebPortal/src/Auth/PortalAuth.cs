namespace VelriNor.WebPortal.Auth;

/// <summary>Sign-in helpers shared by the account pages.</summary>
public static class PortalAuth
{
    /// <summary>
    /// The page to land on after sign-in: only a path on this site ("/…"); anything that could
    /// leave it ("//host", "/\host", an absolute URL) lands on the dashboard instead.
    /// </summary>
    public static string SafeReturnUrl(string? returnUrl) =>
        returnUrl is { Length: > 0 }
        && returnUrl[0] == '/'
        && (returnUrl.Length == 1 || (returnUrl[1] != '/' && returnUrl[1] != '\\'))
        && !returnUrl.Any(char.IsControl)
            ? returnUrl
            : "/";
}
