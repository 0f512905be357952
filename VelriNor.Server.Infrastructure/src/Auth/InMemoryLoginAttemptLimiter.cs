using System.Collections.Concurrent;
using VelriNor.Server.Application.Auth;

namespace VelriNor.Server.Infrastructure.Auth;

/// <summary>
/// Per-account and per-IP sliding-window counters over recent FAILED logins (successful logins don't count,
/// so they can't be used to reset the window). Keyed by account+IP so an attacker on another IP can't lock a
/// victim out, while the per-IP bound caps attempts from one IP across all accounts.
/// </summary>
public class InMemoryLoginAttemptLimiter : ILoginAttemptLimiter
{
    public const int MaxFailuresPerAccount = 5;
    public const int MaxFailuresPerIp = 20;
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(5);

    private readonly TimeProvider _time;
    private readonly ConcurrentDictionary<string, ConcurrentQueue<DateTimeOffset>> _failures = new();
    private long _lastPruneTicks;

    public InMemoryLoginAttemptLimiter(TimeProvider timeProvider)
    {
        _time = timeProvider;
    }

    public bool IsLockedOut(string email, string clientIp)
    {
        var now = _time.GetUtcNow();
        // The fifth failure within Window locks the account+IP pair. Four recent failures still
        // allow an attempt.
        return CountRecent(AccountKey(email, clientIp), now) >= MaxFailuresPerAccount
               || CountRecent(IpKey(clientIp), now) >= MaxFailuresPerIp;
    }

    public void RecordFailure(string email, string clientIp)
    {
        var now = _time.GetUtcNow();
        _failures.GetOrAdd(AccountKey(email, clientIp), _ => new ConcurrentQueue<DateTimeOffset>()).Enqueue(now);
        _failures.GetOrAdd(IpKey(clientIp), _ => new ConcurrentQueue<DateTimeOffset>()).Enqueue(now);
        PruneOccasionally(now);
    }

    public void Reset(string email, string clientIp)
    {
        // Only the account+IP counter is cleared. Failures from this IP still count toward
        // MaxFailuresPerIp for every account.
        _failures.TryRemove(AccountKey(email, clientIp), out _);
    }

    private int CountRecent(string key, DateTimeOffset now)
    {
        if (!_failures.TryGetValue(key, out var queue)) return 0;
        // Timestamps are enqueued in time order, so dropping from the front until one is inside
        // Window leaves only recent failures. Counting also trims the queue.
        while (queue.TryPeek(out var at) && now - at > Window)
        {
            queue.TryDequeue(out _);
        }
        return queue.Count;
    }

    private void PruneOccasionally(DateTimeOffset now)
    {
        // At most once per Window the whole map is swept so abandoned keys don't
        // accumulate forever. Racy by design — a duplicate sweep is harmless.
        var last = Interlocked.Read(ref _lastPruneTicks);
        if (now.UtcTicks - last < Window.Ticks) return;
        // Only the caller that wins the compare-exchange sweeps. Concurrent callers return.
        if (Interlocked.CompareExchange(ref _lastPruneTicks, now.UtcTicks, last) != last) return;

        foreach (var key in _failures.Keys)
        {
            if (CountRecent(key, now) == 0)
            {
                _failures.TryRemove(key, out _);
            }
        }
    }

    /// <summary>
    /// Email is trimmed and lowercased so spacing or case variants share one counter. The IP is
    /// used exactly as given.
    /// </summary>
    private static string AccountKey(string email, string clientIp) => $"acct|{email.Trim().ToLowerInvariant()}|{clientIp}";
    private static string IpKey(string clientIp) => $"ip|{clientIp}";
}
