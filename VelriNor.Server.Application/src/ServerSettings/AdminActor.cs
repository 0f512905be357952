namespace VelriNor.Server.Application.ServerSettings;

/// <summary>
/// Identifies the acting admin.
/// </summary>
public sealed record AdminActor(Guid TenantId, Guid UserId);
