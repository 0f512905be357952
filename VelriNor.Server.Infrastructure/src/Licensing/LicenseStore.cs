/*
 * Persists licensing data through EF Core: one licensing-state row, the history of applied
 * licences with a current flag, and a seat count taken from registered computers.
 */
using VelriNor.Server.Application.Licensing;
using VelriNor.Server.Domain;
using VelriNor.Server.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace VelriNor.Server.Infrastructure.Licensing;

public sealed class LicenseStore : ILicenseStore
{
    private readonly VelriNorDbContext _db;

    public LicenseStore(VelriNorDbContext db) => _db = db;

    /// <summary>
    /// The state is a single row with Id 1; null means none has been saved yet.
    /// </summary>
    public Task<LicensingState?> GetStateAsync(CancellationToken ct = default) =>
        _db.LicensingStates.FirstOrDefaultAsync(s => s.Id == 1, ct);

    public async Task SaveStateAsync(LicensingState state, CancellationToken ct = default)
    {
        // A detached state, such as a newly created one, is added so the save inserts it; a
        // tracked one is just updated.
        if (_db.Entry(state).State == EntityState.Detached)
            _db.LicensingStates.Add(state);

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// If more than one row is flagged current, the most recently applied one wins.
    /// </summary>
    public Task<License?> GetCurrentAsync(CancellationToken ct = default) =>
        _db.Licenses.AsNoTracking()
           .Where(l => l.IsCurrent)
           .OrderByDescending(l => l.AppliedAt)
           .FirstOrDefaultAsync(ct);

    public async Task<IReadOnlyList<License>> ListAsync(CancellationToken ct = default) =>
        await _db.Licenses.AsNoTracking()
                 .OrderByDescending(l => l.AppliedAt)
                 .ToListAsync(ct);

    public async Task AddCurrentAsync(License license, CancellationToken ct = default)
    {
        // Clears the current flag on every earlier licence and saves that before the new licence
        // is inserted as current.
        foreach (License existing in await _db.Licenses.Where(l => l.IsCurrent).ToListAsync(ct))
            existing.IsCurrent = false;

        await _db.SaveChangesAsync(ct);

        license.IsCurrent = true;
        _db.Licenses.Add(license);
        await _db.SaveChangesAsync(ct);
    }

    public Task<int> CountSeatsUsedAsync(CancellationToken ct = default) =>
        // Seats are scoped per computer: a second browser is not another seat.
        _db.Computers.CountAsync(ct);
}
