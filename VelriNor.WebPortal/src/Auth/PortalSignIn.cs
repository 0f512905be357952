using System.Security.Claims;
using VelriNor.Console.Services;
using VelriNor.Shared.Security;
using Grpc.Core;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Http;

namespace VelriNor.WebPortal.Auth;

/// <summary>
/// Signs a browser operator in against the local <c>AuthService</c> via the shared
/// <see cref="AuthClient"/>.
/// </summary>
/// <remarks>
/// The auth cookie cannot be issued over SignalR, so this is reachable only as a form POST.
/// </remarks>
public sealed class PortalSignIn
{
    private readonly AuthClient _auth;
    private readonly ISessionState _scopeSession;
    private readonly WebSessionStore _store;
    private readonly ILogger<PortalSignIn> _logger;

    public PortalSignIn(
        AuthClient auth,
        ISessionState scopeSession,
        WebSessionStore store,
        ILogger<PortalSignIn> logger)
    {
        _auth = auth;
        _scopeSession = scopeSession;
        _store = store;
        _logger = logger;
    }

    /// <summary>
    /// Signs the operator in and mints the cookie sign-in.
    /// </summary>
    /// <remarks>
    /// The caller is the local server, so without further evidence the login would be
    /// rate-limited as one client for every browser. Instead the browser's address is
    /// forwarded together with the process-local forwarding key, so a remote peer cannot
    /// spoof it. A request with no remote address supplies neither field.
    /// </remarks>
    public async Task<PortalSignInResult> SignInAsync(
        HttpContext http,
        string email,
        string password,
        CancellationToken ct = default)
    {
        // The two headers are added together or not at all, so a request with no remote address
        // sends empty metadata rather than a key without an address.
        var forwarded = new Metadata();
        if (http.Connection.RemoteIpAddress is { } remote)
        {
            forwarded.Add(
                "x-bradanex-forwarded-client-ip",
                remote.ToString());
            forwarded.Add(
                "x-bradanex-forwarding-key",
                LoopbackLoginForwarding.ProcessKey);
        }

        // Only the email is trimmed; the password goes through exactly as typed, so surrounding
        // whitespace in it still counts.
        var outcome = await _auth.LoginAsync(email.Trim(), password, forwarded, ct);
        if (!outcome.Success)
        {
            // Checked before the message comparison, so a rate-limit refusal is never reported as
            // a wrong credential or an outage.
            if (outcome.RateLimited)
            {
                return new PortalSignInResult(
                    Success: false, outcome.ErrorMessage, RateLimited: true);
            }
            // A wrong credential: the operator's remedy is to retype.
            if (outcome.ErrorMessage == "Invalid email or password.")
            {
                // This relies on an exact match with the server's message text. If that wording
                // changes, wrong credentials fall through to the "unavailable" branch below.
                return new PortalSignInResult(Success: false, outcome.ErrorMessage);
            }
            // A transport fault or a rejected pin: the server is unreachable or refused
            // the channel. The operator's remedy is "try again", not "retype".
            _logger.LogError(
                "Web portal could not reach the local AuthService at its loopback address ({Error}; untrusted pin: {Pin}).",
                outcome.ErrorMessage,
                outcome.UntrustedServerPin);
            return new PortalSignInResult(
                Success: false,
                "Sign-in is unavailable right now. Try again in a moment.");
        }

        // The pair is copied out of the scoped session before Clear drops it. Reordering these
        // steps would read null tokens.
        var tokens = new AuthTokens(
            _scopeSession.AccessToken!,
            _scopeSession.RefreshToken!,
            _scopeSession.AccessTokenExpiresAt,
            _scopeSession.DisplayName ?? string.Empty);

        // One browser, one session: a second sign-in — including a sign-in to a different
        // account — must not leave the first account's tokens reachable through the first
        // browser's cookie. Read the prior session id from that browser's own cookie and
        // end it BEFORE the new one is minted.
        _scopeSession.Clear();

        // A browser with no prior cookie yields a null principal, and Remove ignores a null id, so
        // a first sign-in skips this step.
        var prior = await http.AuthenticateAsync("BradanexWeb");
        _store.Remove(prior.Principal?.FindFirst("bradanex_sid")?.Value);

        // Created only after the prior session is removed, so one browser never holds two live
        // sessions.
        var session = _store.Create(tokens);
        // A token without a user id yields an empty "sub" claim rather than a missing one.
        var info = AccessTokenInfo.Parse(tokens.AccessToken);

        var identity = new ClaimsIdentity(
            [
                new Claim("bradanex_sid", session.Id),
                new Claim("sub", info.UserId ?? string.Empty),
                new Claim(ClaimTypes.Name, tokens.DisplayName),
            ],
            "BradanexWeb",
            nameType: ClaimTypes.Name,
            roleType: ClaimTypes.Role);

        await http.SignInAsync(
            "BradanexWeb",
            new ClaimsPrincipal(identity),
            new AuthenticationProperties
            {
                // Session cookie: a persistent cookie would only extend a login the
                // operator did not ask to be remembered.
                IsPersistent = false,
            });

        // Either source can flag the password change; neither can clear a flag the other set.
        return new PortalSignInResult(
            Success: true,
            Error: null,
            MustChangePassword:
                outcome.MustChangePassword || info.MustChangePassword);
    }

    /// <summary>
    /// Ends the web session and signs the cookie out.
    /// </summary>
    /// <remarks>
    /// Reachable only as a form POST: cookie sign-out cannot be issued over SignalR, the same
    /// boundary the sign-in obeys. The antiforgery token is validated explicitly here.
    /// </remarks>
    internal static async Task<IResult> SignOutAsync(
        HttpContext http,
        IAntiforgery antiforgery,
        WebSessionStore store)
    {
        try
        {
            // Validated before any state changes, so a rejected request leaves both the session
            // and the cookie intact.
            await antiforgery.ValidateRequestAsync(http);
        }
        catch (AntiforgeryValidationException)
        {
            return Results.BadRequest();
        }

        // The server-side session is ended first, so its tokens are dead even if the cookie
        // outlives the sign-out. A cookie without the claim makes this a no-op.
        store.Remove(http.User.FindFirst("bradanex_sid")?.Value);
        await http.SignOutAsync("BradanexWeb");
        // LocalRedirect accepts only local URLs, and the redirect is non-permanent so browsers do
        // not cache it.
        return Results.LocalRedirect("/account/login", permanent: false);
    }
}
