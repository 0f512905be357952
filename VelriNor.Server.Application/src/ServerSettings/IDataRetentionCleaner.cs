namespace VelriNor.Server.Application.ServerSettings;

using VelriNor.Server.Domain;

/// <summary>
/// Deletes rows past the settings' retention windows. <paramref name="now"/> is passed rather
/// than read from a clock so the cut-off is testable.
/// </summary>
public interface IDataRetentionCleaner
{
    /// <summary>
    /// Retention windows come from the settings passed in, so callers pass the current settings.
    /// </summary>
    Task<RetentionResult> CleanAsync(ServerSetting settings, DateTimeOffset now, CancellationToken ct = default);
}
