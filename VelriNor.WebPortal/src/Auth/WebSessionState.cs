using Microsoft.AspNetCore.Components.Authorization;
using VelriNor.Console.Services;

namespace VelriNor.WebPortal.Auth;

/// <summary>
/// The web portal's <see cref="ISessionState"/>: one operator session, held in the
/// server-side <see cref="WebSessionStore"/> rather than in process memory — the server hosts
/// every browser's circuit at once, so a process-global session would be one operator's
/// identity answering for everyone.
/// </summary>
/// <remarks>
/// Bound to the operator's <c>BradanexWeb</c> auth cookie: the cookie's <c>bradanex_sid</c> claim
/// names the session, so any circuit opened over the cookie's lifetime reaches the same
/// tokens. The binding is resolved ONCE per circuit.
/// </remarks>
public sealed class WebSessionState : ISessionState, IDisposable
{
    private readonly WebSessionStore _store;
    private readonly AuthenticationStateProvider _authState;
    private WebSession? _session;
    /// <summary>
    /// Set even when resolution finds nothing. A circuit that started unbound stays on _pending for
    /// its whole life, even if the browser signs in later.
    /// </summary>
    private bool _resolved;

    // Holds the session while no stored session is bound to this circuit.
    private readonly SessionState _pending = new();

    public WebSessionState(WebSessionStore store, AuthenticationStateProvider authState)
    {
        _store = store;
        _authState = authState;
        // Pending changes are forwarded to this instance's own Changed event, just as
        // bound-session changes are.
        _pending.Changed += RaiseChanged;
    }

    /// <inheritdoc/>
    public event Action? Changed;

    /// <summary>The operator session this circuit belongs to, if it has signed in.</summary>
    public WebSession? Session
    {
        get
        {
            if (!_resolved)
            {
                // Set before the store lookup so the result is remembered even when it is null.
                _resolved = true;
                _session = _store.Get(ReadSessionId());
                if (_session is not null)
                {
                    // This subscription lets a refresh landed by another circuit of the same
                    // browser raise Changed here.
                    _session.Changed += RaiseChanged;
                }
            }

            return _session;
        }
    }

    private AuthTokens? Tokens => Session?.Tokens;

    private bool Bound => Session is not null;

    /// <inheritdoc/>
    public string? AccessToken => Bound ? Tokens?.AccessToken : _pending.AccessToken;

    /// <inheritdoc/>
    public string? RefreshToken => Bound ? Tokens?.RefreshToken : _pending.RefreshToken;

    /// <inheritdoc/>
    public DateTimeOffset AccessTokenExpiresAt =>
        Bound ? Tokens?.AccessTokenExpiresAt ?? default : _pending.AccessTokenExpiresAt;

    /// <inheritdoc/>
    public string? DisplayName => Bound ? Tokens?.DisplayName : _pending.DisplayName;

    /// <inheritdoc/>
    public bool IsAuthenticated => AccessToken is not null;

    /// <inheritdoc/>
    public void SetSession(
        string accessToken,
        string refreshToken,
        DateTimeOffset accessTokenExpiresAt,
        string? displayName)
    {
        // On a bound session this goes through Update, which ignores an ended session. The new
        // tokens are then dropped rather than parked in _pending.
        if (Session is { } session)
        {
            session.Update(new AuthTokens(accessToken, refreshToken, accessTokenExpiresAt, displayName));
            return;
        }

        _pending.SetSession(accessToken, refreshToken, accessTokenExpiresAt, displayName);
    }

    /// <inheritdoc/>
    public void Clear()
    {
        if (Session is { } session)
        {
            // The server-side session ends for real: the stored tokens are dropped and the
            // dead session is removed from the store. This circuit stays bound to the ended
            // session, which no longer yields any tokens.
            _store.Remove(session.Id);
            return;
        }

        _pending.Clear();
    }

    /// <summary>
    /// The store outlives the circuit. Without unsubscribing, the stored session would keep this
    /// instance reachable and keep calling it.
    /// </summary>
    public void Dispose()
    {
        _pending.Changed -= RaiseChanged;
        if (_session is not null)
        {
            _session.Changed -= RaiseChanged;
        }
    }

    private void RaiseChanged() => Changed?.Invoke();

    /// <summary>Reads the operator's session id off their <c>BradanexWeb</c> auth cookie.</summary>
    /// <remarks>
    /// Synchronous by design: an authentication state that has not completed yet is treated
    /// as anonymous rather than blocking on it.
    /// </remarks>
    private string? ReadSessionId()
    {
        try
        {
            // The task is only inspected, never awaited. Its Result is read only once it has
            // completed successfully.
            var state = _authState.GetAuthenticationStateAsync();
            // A faulted or cancelled task also lands here and counts as anonymous.
            if (!state.IsCompletedSuccessfully)
            {
                // Treat as anonymous rather than block a circuit thread.
                return null;
            }

            return state.Result.User.FindFirst("bradanex_sid")?.Value;
        }
        catch (InvalidOperationException)
        {
            // No authentication state available: anonymous.
            return null;
        }
    }
}
