using VelriNor.Server.Application.Auditing;
using VelriNor.Server.Domain;
using VelriNor.Shared.Security;
using MediatR;

namespace VelriNor.Server.Application.Auth;

/// <summary>
/// Thrown when an authenticated password change can't go ahead. The message is safe to show
/// the user verbatim.
/// </summary>
public class PasswordChangeRejectedException(string message) : Exception(message);

/// <summary>
/// Lets the owner of a forcibly-reset account pick their real (or any other) password while an auth challenge
/// token is active. On success the session is upgraded to a real one: the password is rotated, every existing
/// refresh token is revoked, the challenge is released (<c>MustChangePassword = false</c>), and a fresh
/// access/refresh pair is handed back so the caller can continue without re-authenticating.
/// </summary>
public record ChangePasswordCommand(Guid UserId, Guid TenantId, string CurrentPassword, string NewPassword) : IRequest<AuthResultDto>;

public class ChangePasswordCommandHandler : IRequestHandler<ChangePasswordCommand, AuthResultDto>
{
    /// <summary>
    /// Compared against Length, which counts UTF-16 code units, so ten characters is the smallest
    /// accepted password.
    /// </summary>
    public const int MinPasswordLength = 10;

    /// <summary>
    /// Same thirty-day lifetime that sign-in uses for its refresh tokens.
    /// </summary>
    private static readonly TimeSpan RefreshTokenLifetime = TimeSpan.FromDays(30);

    private readonly IUserRepository _users;
    private readonly IPasswordHasher _passwordHasher;
    private readonly IJwtTokenService _jwt;
    private readonly IAuditLogger _audit;

    public ChangePasswordCommandHandler(IUserRepository users, IPasswordHasher passwordHasher, IJwtTokenService jwtTokenService, IAuditLogger auditLogger)
    {
        _users = users;
        _passwordHasher = passwordHasher;
        _jwt = jwtTokenService;
        _audit = auditLogger;
    }

    public async Task<AuthResultDto> Handle(ChangePasswordCommand request, CancellationToken cancellationToken)
    {
        // Checked before any lookup or hash work, so a too-short password is rejected without
        // touching the repository; null and empty fail the same way.
        if (string.IsNullOrEmpty(request.NewPassword) || request.NewPassword.Length < MinPasswordLength)
            throw new PasswordChangeRejectedException($"The new password must be at least {MinPasswordLength} characters.");

        var user = await _users.FindByIdAsync(request.UserId, cancellationToken);
        // The token could have been issued before the account was disabled or an admin removed it.
        if (user is null || !user.IsActive || user.TenantId != request.TenantId)
            throw new UnauthorizedAccessException("User no longer exists or is disabled.");

        // Even in the forced-change flow the user is still providing credentials — re-verify rather than
        // relying purely on token possession, so a stolen or leaked token can't rotate the password silently.
        if (!_passwordHasher.Verify(request.CurrentPassword ?? string.Empty, user.PasswordHash))
            throw new PasswordChangeRejectedException("The current password is incorrect.");

        user.PasswordHash = _passwordHasher.Hash(request.NewPassword);
        user.MustChangePassword = false;

        // Invalidate every existing refresh token so no old session survives the password change.
        await _users.RevokeAllRefreshTokensAsync(user.Id, cancellationToken);

        // Read fresh so the new access token carries the user's current grants.
        var permissionCodes = await _users.GetPermissionCodesAsync(user.Id, cancellationToken);
        var access = _jwt.CreateAccessToken(user, permissionCodes);

        // Created after the revocation call, so the new session is the one meant to survive it.
        var refreshToken = TokenHasher.GenerateToken();
        await _users.AddRefreshTokenAsync(new RefreshToken
        {
            UserId = user.Id,
            TokenHash = TokenHasher.Hash(refreshToken),
            ExpiresAt = DateTimeOffset.UtcNow.Add(RefreshTokenLifetime),
        }, cancellationToken);

        await _users.SaveChangesAsync(cancellationToken);

        // Written only after the save succeeds; a failed save throws first and leaves no audit
        // entry.
        await _audit.LogAsync(user.TenantId, user.Id, "user.password_change", "user", user.Id, null, cancellationToken);

        // MustChangePassword is false at this point, which tells the client the forced-change flow
        // is over.
        return new AuthResultDto(access.Token, refreshToken, access.ExpiresAt, user.DisplayName, user.MustChangePassword);
    }
}
