/*
 * Reads and writes the single server-settings row through EF Core, with the shared 15-second cache
 * in front of reads. GetAsync serves a cached copy when it is fresh; otherwise it queries and
 * fills the cache. UpdateAsync edits the tracked row, saves it and refreshes the cache, so this
 * process sees its own save at once.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using VelriNor.Server.Application.ServerSettings;
using VelriNor.Server.Domain;
using VelriNor.Server.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace VelriNor.Server.Infrastructure.ServerSettings;

public sealed class ServerSettingsStore : IServerSettingsStore
{
    readonly VelriNorDbContext _db;
    readonly ServerSettingsCache _cache;
    readonly TimeProvider _time;

    public ServerSettingsStore(VelriNorDbContext db, ServerSettingsCache cache, TimeProvider time)
    {
        _db = db;
        _cache = cache;
        _time = time;
    }

    public async Task<ServerSetting> GetAsync(CancellationToken ct = default)
    {
        var cached = _cache.TryGet();
        if (cached != null)
            return cached;
        // When no row exists yet, reads fall back to a default ServerSetting that is cached but
        // not saved.
        var row = await _db.ServerSettings.AsNoTracking().FirstOrDefaultAsync(s => s.Id == ServerSetting.SingletonId, ct)
                  ?? new ServerSetting();
        _cache.Set(row);
        return row.Copy();
    }

    /// <summary>Apply + save + refresh the cache.</summary>
    public async Task<ServerSetting> UpdateAsync(Action<ServerSetting> change, CancellationToken ct = default)
    {
        var row = await _db.ServerSettings.FirstOrDefaultAsync(s => s.Id == ServerSetting.SingletonId, ct);
        if (row == null)
        {
            row = new ServerSetting();
            _db.ServerSettings.Add(row);
        }
        // A missing row is added before the change, so the first save inserts it with the caller's
        // edits applied.
        change(row);
        row.UpdatedAt = _time.GetUtcNow();
        await _db.SaveChangesAsync(ct);
        // The cache is refreshed only after SaveChangesAsync succeeds, so a failed save leaves the
        // cache unchanged.
        _cache.Set(row);
        return row.Copy();
    }
}
