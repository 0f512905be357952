using System.Collections.Concurrent;
using System.Security.Cryptography;
using VelriNor.Console.Services;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Options;

namespace VelriNor.WebPortal.Auth;

/// <summary>
/// One browser's operator session: the account tokens it acts with.
/// </summary>
/// <remarks>
/// Server-side state keyed by the <c>bradanex_sid</c> id the operator's cookie names. Nothing
/// about it lives in the cookie — the cookie carries only the id — so a stolen cookie is one
/// <see cref="WebSessionStore.Remove"/> away from dead.
/// </remarks>
public sealed class WebSession
{
    /// <summary>
    /// Null means ended. The transition is one-way: Update refuses to set tokens on an ended
    /// session.
    /// </summary>
    private AuthTokens? _tokens;
    private DateTimeOffset _lastSeen;
    /// <summary>
    /// Guards both _tokens and _lastSeen. Events are raised outside it.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// The single-use refresh section for THIS session only — never shared across sessions,
    /// so one operator's refresh can never queue behind another's. <see cref="SessionRefreshClient"/>
    /// holds it across the refresh round trip, so concurrent circuits serialize onto one
    /// refresh rather than racing two presentations of the same token.
    /// </summary>
    internal SemaphoreSlim RefreshLock { get; } = new(1, 1);

    internal WebSession(string id, AuthTokens tokens, DateTimeOffset now)
    {
        Id = id;
        _tokens = tokens;
        _lastSeen = now;
    }

    /// <summary>The opaque session id, exactly what the operator's cookie names.</summary>
    public string Id { get; }

    /// <summary>
    /// The account tokens this session acts with, or <see langword="null"/> once ended. A
    /// fresh instance replaces the one inside after every refresh, so a caller holding an
    /// old value reads a coherent pair rather than a torn one.
    /// </summary>
    public AuthTokens? Tokens
    {
        get { lock (_gate) { return _tokens; } }
    }

    internal DateTimeOffset LastSeen
    {
        get { lock (_gate) { return _lastSeen; } }
    }

    /// <summary>Raised when <see cref="Update"/> or <see cref="End"/> replaces or drops the tokens.</summary>
    /// <remarks>
    /// Every circuit of the operator's browser subscribes through
    /// <see cref="WebSessionState"/>, so a refresh landed by any circuit reaches all of them.
    /// </remarks>
    public event Action? Changed;

    /// <summary>Replaces the session's tokens (a refresh landed). No-op once ended.</summary>
    public void Update(AuthTokens tokens)
    {
        lock (_gate)
        {
            if (_tokens is null)
            {
                // Ended sessions stay ended: a refresh that was in flight when the operator
                // signed out must not resurrect the identity it just lost.
                return;
            }

            _tokens = tokens;
        }

        // Raised after leaving the lock, so handlers can read Tokens again without contending on
        // _gate. It is not raised when the session had already ended.
        Changed?.Invoke();
    }

    internal void Touch(DateTimeOffset now)
    {
        lock (_gate)
        {
            // Only the most RECENT activity counts: a request begun earlier whose Touch
            // lands later may carry an older reading, and a regressing last-seen would make
            // a browser in use eligible for pruning — so a stale reading loses to the
            // stored one instead of overwriting it.
            if (now > _lastSeen)
            {
                _lastSeen = now;
            }
        }
    }

    internal void End()
    {
        bool ended;
        lock (_gate)
        {
            // Only the first End reports a change; repeat calls raise nothing.
            ended = _tokens is not null;
            _tokens = null;
        }

        if (ended)
        {
            Changed?.Invoke();
        }
    }
}

/// <summary>
/// The portal's server-side session table: one <see cref="WebSession"/> per signed-in
/// browser, held in memory.
/// </summary>
/// <remarks>
/// Being in memory, the table does not outlive the process: a restart ends every session.
/// </remarks>
public sealed class WebSessionStore
{
    private readonly IOptions<WebPortalOptions> _options;
    private readonly TimeProvider _time;
    /// <summary>
    /// Ordinal, because base64url ids are case-sensitive.
    /// </summary>
    private readonly ConcurrentDictionary<string, WebSession> _sessions = new(StringComparer.Ordinal);

    public WebSessionStore(IOptions<WebPortalOptions> options, TimeProvider time)
    {
        _options = options;
        _time = time;
    }

    /// <summary>Live sessions.</summary>
    public int Count => _sessions.Count;

    /// <summary>Stores a new session and returns it.</summary>
    public WebSession Create(AuthTokens tokens)
    {
        // A sign-in prunes the idle backlog — bounded cost, no background machinery.
        PruneExpired();

        // 32 random bytes encode to a 43-character base64url id with no padding, which is safe in
        // a cookie claim.
        var id = WebEncoders.Base64UrlEncode(RandomNumberGenerator.GetBytes(32));
        var session = new WebSession(id, tokens, _time.GetUtcNow());
        _sessions[id] = session;
        return session;
    }

    /// <summary>Resolves the session under <paramref name="id"/>; ends and drops it if idle past the lifetime.</summary>
    public WebSession? Get(string? id)
    {
        // A null, empty or unknown id resolves to no session.
        if (string.IsNullOrEmpty(id) || !_sessions.TryGetValue(id, out var session))
        {
            return null;
        }

        var now = _time.GetUtcNow();
        // A session that is expired or already ended is dropped from the table here. Remove
        // tolerates an id that a concurrent caller already removed.
        if (IsExpired(session, now) || session.Tokens is null)
        {
            Remove(id);
            return null;
        }

        // Only a successful lookup refreshes last-seen, so the lifetime is a sliding idle window.
        // With a 30-minute lifetime, a session last seen at 10:00 is dropped by a lookup at 10:31.
        session.Touch(now);
        return session;
    }

    /// <summary>Ends the session under <paramref name="id"/> (sign-out, or discarding a replaced one).</summary>
    public void Remove(string? id)
    {
        // TryRemove lets exactly one caller take the session, so End runs once per removal. An
        // unknown id does nothing.
        if (!string.IsNullOrEmpty(id) && _sessions.TryRemove(id, out var session))
        {
            session.End();
        }
    }

    /// <summary>Drops every session idle past the configured lifetime.</summary>
    public void PruneExpired()
    {
        var now = _time.GetUtcNow();
        // ConcurrentDictionary allows removal during enumeration. Sessions added concurrently may
        // or may not be visited.
        foreach (var (id, session) in _sessions)
        {
            if (IsExpired(session, now))
            {
                Remove(id);
            }
        }
    }

    /// <summary>
    /// The comparison is strict, so a session idle for exactly the lifetime is still live.
    /// </summary>
    private bool IsExpired(WebSession session, DateTimeOffset now) =>
        now - session.LastSeen > _options.Value.SessionLifetime;
}
