using VelriNor.Console.Services;

namespace VelriNor.WebPortal.Auth;

/// <summary>
/// The web portal's single-use refresh policy: a stale refresh converges onto the
/// session's version rather than spending it.
/// </summary>
/// <remarks>
/// The portal answers many browsers at once: two tabs — or two circuits — that both find
/// the access token expired would otherwise spend the same single-use refresh token. So:
/// <list type="number">
///   <item>Refreshes of the same session are serialized per session, so concurrent circuits
///     queue instead of spending the same refresh token twice.</item>
///   <item>A refresh whose token no longer matches the session's stored pair is STALE — a
///     concurrent refresh already rotated it. It returns the version already in the session
///     without contacting the server.</item>
///   <item>A session the store has ENDED fails the refresh with an
///     <see cref="InvalidOperationException"/>.</item>
/// </list>
/// </remarks>
internal sealed class SessionRefreshClient : IAuthRefreshClient
{
    private readonly IAuthRefreshClient _inner;
    private readonly WebSessionState _state;

    /// <summary>Initializes the instance. <paramref name="state"/> resolves the circuit's session.</summary>
    public SessionRefreshClient(IAuthRefreshClient inner, WebSessionState state)
    {
        _inner = inner;
        _state = state;
    }

    /// <inheritdoc/>
    public async Task<AuthTokens> RefreshAsync(
        string refreshToken,
        CancellationToken ct = default)
    {
        // Resolved once per circuit, so this stays the same session for the circuit's lifetime.
        var session = _state.Session;
        if (session is null)
        {
            // No bound session: nothing to coordinate against, so this is a plain refresh.
            return await _inner.RefreshAsync(refreshToken, ct);
        }

        // A cancelled wait throws before the try, so Release is never called for a lock that was
        // not taken.
        await session.RefreshLock.WaitAsync(ct);
        try
        {
            var current = session.Tokens
                          ?? throw new InvalidOperationException(
                              "The web session has ended.");
            // The comparison is ordinal. A mismatch means another caller already spent this token
            // under the lock.
            if (current.RefreshToken != refreshToken)
            {
                // This session's stored pair was rotated while this caller waited: the
                // fresh pair has already landed, so it is returned as is.
                return current;
            }

            // If the inner refresh throws, the session keeps its old pair and the finally still
            // releases the lock.
            var landed = await _inner.RefreshAsync(refreshToken, ct);
            // Update ignores a session that was ended meanwhile, so a refresh racing sign-out
            // returns the new pair but does not revive the session.
            session.Update(landed);
            return landed;
        }
        finally
        {
            session.RefreshLock.Release();
        }
    }
}
