using System;
using VelriNor.Server.Domain;

namespace VelriNor.Server.Infrastructure.ServerSettings;

/// <summary>
/// Singleton over the settings store: settings are read often and change only when an admin
/// saves. 15 s staleness bounds how long a save by another process takes to show here; the
/// TimeProvider keeps it deterministic under test.
///
/// Copy-on-out/in still applies: a caller must not mutate the entity it receives.
/// </summary>
public sealed class ServerSettingsCache
{
    static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(15);

    readonly TimeProvider _time;
    (ServerSetting Row, DateTimeOffset CachedAt)? _entry;

    public ServerSettingsCache(TimeProvider time) => _time = time;

    public ServerSetting? TryGet()
    {
        // The field is read once, so the age check and the returned row come from the same entry.
        var entry = _entry;
        // The comparison is strict: an entry exactly 15 s old is already stale.
        return entry is { CachedAt: var cachedAt } && _time.GetUtcNow() - cachedAt < Lifetime
            ? entry.Value.Row.Copy()
            : null;
    }

    /// <summary>
    /// Stored as a copy, so later changes to the caller's row don't reach the cache.
    /// </summary>
    public void Set(ServerSetting row)
        => _entry = (row.Copy(), _time.GetUtcNow());
}
