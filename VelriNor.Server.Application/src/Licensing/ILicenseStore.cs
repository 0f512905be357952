/*
 * Declares licensing storage: a single state record that is read and saved whole, a current
 * license within a listable set, and a count of seats in use.
 */
namespace VelriNor.Server.Application.Licensing;

using VelriNor.Server.Domain;

/// <summary>Persists the licensing state, the licenses and the seat count.</summary>
public interface ILicenseStore
{
    /// <summary>
    /// The result is nullable, so callers must handle the case where no state is stored.
    /// </summary>
    Task<LicensingState?> GetStateAsync(CancellationToken ct = default);

    Task SaveStateAsync(LicensingState state, CancellationToken ct = default);

    Task<License?> GetCurrentAsync(CancellationToken ct = default);

    Task<IReadOnlyList<License>> ListAsync(CancellationToken ct = default);

    Task AddCurrentAsync(License license, CancellationToken ct = default);

    Task<int> CountSeatsUsedAsync(CancellationToken ct = default);
}
