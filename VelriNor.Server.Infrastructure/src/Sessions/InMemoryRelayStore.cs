using System.Collections.Concurrent;
using VelriNor.Server.Application.Sessions;
using VelriNor.Shared.Security;

namespace VelriNor.Server.Infrastructure.Sessions;

/// <summary>
/// Shared machinery behind the in-memory relay stores. Holds the
/// session-token-keyed concurrent dictionary, sweeps relays that
/// time out without both halves joining, and reports the set of
/// computers that currently have an active agent+console pair via
/// <see cref="IActiveRelaySource"/>.
/// </summary>
public abstract class InMemoryRelayStore<TRelay> : IActiveRelaySource, IDisposable
    where TRelay : RelayBase
{
    private readonly ConcurrentDictionary<string, TRelay> _relays = new();
    private readonly Timer _sweepTimer;
    private static readonly TimeSpan SweepInterval = TimeSpan.FromSeconds(5);

    protected InMemoryRelayStore()
    {
        // The first sweep runs one interval after construction, then every 5 seconds on a pool
        // thread, concurrently with callers of this store.
        _sweepTimer = new Timer(
            _ => SweepExpired(DateTimeOffset.UtcNow),
            state: null,
            dueTime: SweepInterval,
            period: SweepInterval);
    }

    /// <summary>
    /// Subclass-specific factory — derived stores implement this so
    /// the base class doesn't need to know the concrete relay type.
    /// </summary>
    protected abstract TRelay NewRelay(string sessionToken, string computerId, Guid ownerUserId);

    public TRelay CreateSession(string computerId, Guid ownerUserId)
    {
        var token = TokenHasher.GenerateToken();
        var relay = NewRelay(token, computerId, ownerUserId);
        // The entry is keyed by the token the relay reports, and the indexer overwrites any
        // existing entry under that key.
        _relays[relay.SessionToken] = relay;
        return relay;
    }

    /// <summary>
    /// When this returns false, relay is null despite the non-nullable type.
    /// </summary>
    public bool TryGet(string sessionToken, out TRelay relay) => _relays.TryGetValue(sessionToken, out relay!);

    /// <summary>
    /// Removing an unknown or already swept token does nothing.
    /// </summary>
    public void Remove(string sessionToken) => _relays.TryRemove(sessionToken, out _);

    /// <summary>
    /// Computer ids that currently have a fully-paired relay outstanding.
    /// Filters out relays whose teardown has been triggered (close in
    /// flight) — counting those would leave the UI in a "session
    /// available" state in the brief window before the ConcurrentDictionary
    /// gets swept.
    /// </summary>
    public IReadOnlyList<string> ActiveComputerIds() =>
        _relays.Values
            .Where(r => r.AgentJoined && r.ConsoleJoined && !r.Teardown.IsCancellationRequested)
            .Select(r => r.ComputerId)
            .ToList();

    /// <summary>
    /// Sweep abandoned relays — sessions where one or both parties
    /// never joined within the relay's timeout window. Without this
    /// a misbehaving caller that opens an intent but never opens the
    /// socket would leak entries.
    /// </summary>
    public int SweepExpired(DateTimeOffset now)
    {
        var removed = 0;
        // Enumeration doesn't throw while other threads add or remove entries; relays added
        // mid-sweep may be skipped until the next run.
        foreach (var (token, relay) in _relays)
        {
            // Expire runs only if this call did the removal, so a relay already taken out by
            // Remove or another sweep is never expired here.
            if (relay.IsJoinOverdue(now) && _relays.TryRemove(token, out _))
            {
                relay.Expire();
                removed++;
            }
        }
        return removed;
    }

    public void Dispose()
    {
        // Stops future sweeps only; relays still held are not expired.
        _sweepTimer.Dispose();
        GC.SuppressFinalize(this);
    }
}
