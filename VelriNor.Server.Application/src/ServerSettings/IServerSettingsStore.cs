using VelriNor.Server.Domain;

namespace VelriNor.Server.Application.ServerSettings;

/// <summary>Storage of the server's primary settings – a singleton row, read and updated raw like the other admin mutations.</summary>
public interface IServerSettingsStore
{
    /// <summary>The configured settings, creating the default row on first read.</summary>
    Task<ServerSetting> GetAsync(CancellationToken ct = default);

    /// <summary>
    /// Applies <paramref name="change"/> to the singleton and persists it: sets <c>UpdatedAt</c>, and
    /// bumps <c>RelayProfileVersion</c> only when the relay profile's enabled flag changes –
    /// the field that tells agents to refetch their relay profile. Creates the row first if absent.
    /// Returns the updated settings.
    /// </summary>
    Task<ServerSetting> UpdateAsync(Action<ServerSetting> change, CancellationToken ct = default);
}
