/*
 * Immutable record pairing two integer lifetimes; equality compares both fields.
 */
namespace VelriNor.Server.Application.ServerSettings;

public sealed record SecuritySettingsDto(
    int AccessTokenLifetimeMinutes,
    int WebSessionHours);
