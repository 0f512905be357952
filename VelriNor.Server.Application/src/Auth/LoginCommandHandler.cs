/*
 * Signs a user in by email and password. It first asks the attempt limiter whether this email and
 * IP pair is locked out. It then verifies the password and either records a failure or resets the
 * counter. On success it issues an access token built from the user's permission codes, plus a new
 * refresh token whose hash is stored.
 */
using VelriNor.Server.Domain;
using VelriNor.Shared.Security;
using MediatR;

namespace VelriNor.Server.Application.Auth;

public class LoginCommandHandler : IRequestHandler<LoginCommand, AuthResultDto>
{
    private static readonly TimeSpan RefreshTokenLifetime = TimeSpan.FromDays(30);

    private readonly IUserRepository _users;
    private readonly IPasswordHasher _passwordHasher;
    private readonly IJwtTokenService _jwt;
    private readonly ILoginAttemptLimiter _attemptLimiter;

    // Verified against unknown emails so a missing account costs the same as a wrong password.
    private const string DummyPasswordHash = "4.65536.2.AAAAAAAAAAAAAAAAAAAAAA==.AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=";

    public LoginCommandHandler(IUserRepository users, IPasswordHasher passwordHasher, IJwtTokenService jwtTokenService, ILoginAttemptLimiter attemptLimiter)
    {
        _users = users;
        _passwordHasher = passwordHasher;
        _jwt = jwtTokenService;
        _attemptLimiter = attemptLimiter;
    }

    public async Task<AuthResultDto> Handle(LoginCommand request, CancellationToken cancellationToken)
    {
        // The lockout check comes first, so a locked-out request reaches neither the repository
        // nor the hasher.
        if (_attemptLimiter.IsLockedOut(request.Email, request.ClientIp))
            throw new LoginRateLimitedException();

        var user = await _users.FindByEmailAsync(request.Email, cancellationToken);
        // Verify runs before the combined check, so an unknown email still goes through it.
        var passwordValid = _passwordHasher.Verify(request.Password, user?.PasswordHash ?? DummyPasswordHash);

        // An unknown email, a disabled account and a wrong password all get the same message, and
        // each counts as a failure.
        if (user is null || !user.IsActive || !passwordValid)
        {
            _attemptLimiter.RecordFailure(request.Email, request.ClientIp);
            throw new UnauthorizedAccessException("Invalid email or password.");
        }

        // Success clears the failure count for this email and IP pair.
        _attemptLimiter.Reset(request.Email, request.ClientIp);

        user.LastLoginAt = DateTimeOffset.UtcNow;
        var permissionCodes = await _users.GetPermissionCodesAsync(user.Id, cancellationToken);
        var access = _jwt.CreateAccessToken(user, permissionCodes);

        // Only the hash is stored; the plain token goes back to the caller once. A login now
        // expires it thirty days from now.
        var refreshToken = TokenHasher.GenerateToken();
        var refreshTokenEntity = new RefreshToken
        {
            UserId = user.Id,
            TokenHash = TokenHasher.Hash(refreshToken),
            ExpiresAt = DateTimeOffset.UtcNow.Add(RefreshTokenLifetime)
        };
        await _users.AddRefreshTokenAsync(refreshTokenEntity, cancellationToken);
        // One save stores both LastLoginAt and the new refresh token.
        await _users.SaveChangesAsync(cancellationToken);

        return new AuthResultDto(access.Token, refreshToken, access.ExpiresAt, user.DisplayName, user.MustChangePassword);
    }
}
