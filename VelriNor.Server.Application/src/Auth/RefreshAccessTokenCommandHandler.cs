/*
 * Exchanges a presented refresh token for a new access token and a new refresh token, rotating the
 * old one. The plain token is hashed and looked up, then checked for prior revocation, expiry and
 * an active user. The old token is revoked before the replacement is added, and both changes are
 * saved together.
 */
using VelriNor.Server.Domain;
using VelriNor.Shared.Security;
using MediatR;

namespace VelriNor.Server.Application.Auth;

public class RefreshAccessTokenCommandHandler : IRequestHandler<RefreshAccessTokenCommand, AuthResultDto> {
    private static readonly TimeSpan RefreshTokenLifetime = TimeSpan.FromDays(30);
    private readonly IUserRepository users;
    private readonly IJwtTokenService jwtTokenService;

    public RefreshAccessTokenCommandHandler(IUserRepository users, IJwtTokenService jwtTokenService) {
	this.users = users;
	this.jwtTokenService = jwtTokenService;
    }

    public async Task<AuthResultDto> Handle(
	RefreshAccessTokenCommand request, CancellationToken ct) {
	string refreshTokenHash = TokenHasher.Hash(request.RefreshToken);

	RefreshToken existing =
	    await this.users.FindRefreshTokenByHashAsync(refreshTokenHash, ct)
	    ?? throw new UnauthorizedAccessException("Invalid or expired refresh token.");

	// A token that is already revoked counts as reuse: all of the user's refresh tokens are
	// revoked, then the request fails.
	if(existing.RevokedAt.HasValue) {
	    await this.users.RevokeAllRefreshTokensAsync(existing.UserId, ct);
	    throw new UnauthorizedAccessException(
		"Refresh token was already used; all sessions have been signed out.");
	}

	if(!existing.IsActive) {
	    throw new UnauthorizedAccessException("Invalid or expired refresh token.");
	}

	User user = await this.users.FindByIdAsync(existing.UserId, ct);
	if(user is null || !user.IsActive) {
	    throw new UnauthorizedAccessException("User no longer exists or is disabled.");
	}

	// A false result fails the request, so no second token pair is issued from the same token.
	if(!await this.users.TryRevokeRefreshTokenAsync(existing.Id, ct)) {
	    throw new UnauthorizedAccessException("Invalid or expired refresh token.");
	}

	IReadOnlyList<string> permissionCodes =
	    await this.users.GetPermissionCodesAsync(user.Id, ct);

	AccessTokenResult accessToken = this.jwtTokenService.CreateAccessToken(user, permissionCodes);

	// Only the hash is stored; the plain value goes back to the caller once and expires 30 days
	// from now.
	string newRefreshTokenPlain = TokenHasher.GenerateToken();
	await this.users.AddRefreshTokenAsync(
	    new RefreshToken() {
		UserId = user.Id,
		TokenHash = TokenHasher.Hash(newRefreshTokenPlain),
		ExpiresAt = DateTimeOffset.UtcNow.Add(RefreshTokenLifetime)
	    }, ct);

	await this.users.SaveChangesAsync(ct);

	return new AuthResultDto(
	    AccessToken: accessToken.Token,
	    RefreshToken: newRefreshTokenPlain,
	    AccessTokenExpiresAt: accessToken.ExpiresAt,
	    DisplayName: user.DisplayName,
	    MustChangePassword: user.MustChangePassword);
    }
}
