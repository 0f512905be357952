/*
 * Issues a signed access token for a user. It gathers subject, tenant, email and display-name
 * claims plus one permission claim per granted permission, flags accounts that must change their
 * password, and signs with HMAC-SHA256 using the configured key, issuer, audience and lifetime.
 * The caller receives the serialized token together with its expiry time.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using VelriNor.Server.Application.Auth;
using VelriNor.Server.Domain;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

namespace VelriNor.Server.Infrastructure.Auth;

public class JwtTokenService : IJwtTokenService
{
    private readonly JwtOptions _options;

    public JwtTokenService(IOptions<JwtOptions> options)
    {
        _options = options.Value;
    }

    public AccessTokenResult CreateAccessToken(User user, IReadOnlyList<string> permissions)
    {
        var expiresAt = DateTimeOffset.UtcNow.AddMinutes(_options.AccessTokenLifetimeMinutes);
        var claims = new List<Claim>
        {
            new(JwtRegisteredClaimNames.Sub, user.Id.ToString()),
            new("tenant_id", user.TenantId.ToString()),
            new("email", user.Email),
            new("display_name", user.DisplayName)
        };

        claims.AddRange(permissions.Select(p => new Claim("permission", p)));

        // The claim is added only when the flag is set, so its absence means no password change is
        // pending.
        if (user.MustChangePassword)
        {
            claims.Add(new Claim("pwd_change_required", "true"));
        }

        // The key is the UTF-8 bytes of the configured string, so wherever these tokens are
        // validated, the same string must be used.
        var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_options.SigningKey));
        var credentials = new SigningCredentials(key, SecurityAlgorithms.HmacSha256);

        var token = new JwtSecurityToken(
            issuer: _options.Issuer,
            audience: _options.Audience,
            claims: claims,
            expires: expiresAt.UtcDateTime,
            signingCredentials: credentials);

        return new AccessTokenResult(new JwtSecurityTokenHandler().WriteToken(token), expiresAt);
    }
}
