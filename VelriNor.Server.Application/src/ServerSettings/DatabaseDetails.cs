namespace VelriNor.Server.Application.ServerSettings;

/// <summary>
/// Snapshot of the primary database's on-disk size, location and server version.
/// </summary>
public sealed record DatabaseDetails(long SizeBytes, string Location, string ServerVersion);
