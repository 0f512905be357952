/*
 * Holds the settings JwtTokenService reads to sign access tokens. SigningKey must be supplied,
 * while issuer, audience and lifetime fall back to defaults.
 */
using VelriNor.Server.Application.ServerSettings;

namespace VelriNor.Server.Infrastructure.Auth;

public class JwtOptions
{
    public const string SectionName = "Jwt";
    public required string SigningKey { get; set; }
    public string Issuer { get; set; } = "VelriNor.Server";
    public string Audience { get; set; } = "VelriNor.Console";
    public int AccessTokenLifetimeMinutes { get; set; } = ServerConfigKeys.DefaultAccessTokenLifetimeMinutes;
}
