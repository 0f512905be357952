using System;
using System.Threading;
using System.Threading.Tasks;
using VelriNor.Console.Services;

namespace VelriNor.Console.Services;

/// <summary>One cached copy of the licence for a client. Reads are local and instant; a background
///  poll re-reads Server periodically so changes to the licence show up on their own.</summary>
public sealed class LicenseStatusMonitor : ILicenseStatusMonitor, IDisposable
{
   /// <summary>The client this monitor uses to fetch the licence.</summary>
   private ILicenseClient _client;

   /// <summary>Lets tests control when a read counts as stale.</summary>
   private readonly TimeProvider _time;

   /// <summary>
   /// Cancelled by Dispose to end the poller at its next await.
   /// </summary>
   private readonly CancellationTokenSource _cts = new();

   private DateTimeOffset _readAt = DateTimeOffset.MinValue;

   private bool _started;

   public LicenseStatusMonitor(ILicenseClient client, TimeProvider? time = null)
   {
      _client = client;
      _time = time ?? TimeProvider.System;
   }

   /// <summary>The last licence read; null until the first one completes.</summary>
   public LicenseStatusData? Current { get; private set; }

   /// <summary>Fired whenever the cached licence is replaced by one that differs from the previous one.</summary>
   public event Action? Changed;

   public async Task<LicenseStatusData?> RefreshAsync(CancellationToken ct = default)
   {
      try
      {
         // On failure neither Current nor the read time changes, so the stale value stays and the
         // next GetAsync tries again.
         Set(await _client.GetStatusAsync(ct));
      }
      catch (Exception) when (!ct.IsCancellationRequested)
      {
         // Server unreachable — the screens behave as before until it comes back.
      }
      // The last good read, or null if none has succeeded yet.
      return Current;
   }

   /// <summary>The cached licence, re-read first if it has not been read within maxAge. A caller that
   ///  just changed the licence itself (apply, install ID) should call RefreshAsync instead.</summary>
   public Task<LicenseStatusData?> GetAsync(TimeSpan maxAge, CancellationToken ct = default)
      => Current is not null && _time.GetUtcNow() - _readAt < maxAge
            ? Task.FromResult(Current)
            : RefreshAsync(ct);

   /// <summary>Replace the cached licence with data the caller already has in hand (a fresh read, an
   ///  apply result); <see cref="Changed"/> fires only when it actually differs from the last one.</summary>
   public void Set(LicenseStatusData? status)
   {
      // Going from a licence to null, or back, also counts as a change.
      var changed = !Equals(Current, status);
      Current = status;
      // The read time is updated even when nothing changed, which restarts the GetAsync freshness
      // window.
      _readAt = _time.GetUtcNow();
      // Raised after Current is updated, so handlers see the new value. They run synchronously on
      // the thread calling Set, which for polls is the poller's.
      if (changed) Changed?.Invoke();
   }

   /// <summary>Re-read the licence every <paramref name="interval"/> until <see cref="Dispose"/>. Only
   ///  one poller ever runs; read failures are swallowed by <see cref="RefreshAsync"/>, so an
   ///  unreachable Server costs one timer tick and nothing else.</summary>
   public void Start(TimeSpan interval)
   {
      // A second call is ignored, even with a different interval.
      if (_started) return;
      _started = true;
      // Not awaited. PollAsync only ends through cancellation, since RefreshAsync swallows other
      // errors.
      _ = PollAsync(interval);
   }

   private async Task PollAsync(TimeSpan interval)
   {
      // Built on the injected TimeProvider so tests can advance the poll.
      using var timer = new PeriodicTimer(interval, _time);
      try
      {
         // Reads once right away rather than waiting a full interval.
         await RefreshAsync(_cts.Token);
         while (await timer.WaitForNextTickAsync(_cts.Token))
            await RefreshAsync(_cts.Token);
      }
      catch (OperationCanceledException)
      {
         // disposed
      }
   }

   public void Dispose() => _cts.Cancel();
}
