using VelriNor.Server.Application.Auth;
using VelriNor.Server.Infrastructure.Auth;
using VelriNor.Tests.Support;

namespace VelriNor.Tests.Infrastructure;

public class AuthTests(PostgresDatabase database) : IClassFixture<PostgresDatabase>
{
    private const string Admin = PostgresDatabase.AdminEmail;

    [Fact]
    public async Task Sign_in_issues_tokens_with_the_roles_permissions_and_is_case_insensitive()
    {
        // The upper-cased email shows that the account lookup ignores case.
        var result = await database.Send(new LoginCommand(Admin.ToUpperInvariant(), PostgresDatabase.AdminPassword, "10.0.0.1"));

        Assert.True(result.MustChangePassword);
        var jwt = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler().ReadJwtToken(result.AccessToken);
        // The seeded admin holds every permission code, one "permission" claim each. Both sides
        // are sorted because claim order is not fixed.
        Assert.Equal(PermissionCodes.All.Order(), jwt.Claims.Where(c => c.Type == "permission").Select(c => c.Value).Order());
        Assert.Contains(jwt.Claims, c => c.Type == "pwd_change_required");
    }

    [Fact]
    public async Task Five_failures_lock_the_account_out_even_for_the_right_password()
    {
        // Exactly MaxFailuresPerAccount wrong passwords, each refused as unauthorized.
        for (var i = 0; i < InMemoryLoginAttemptLimiter.MaxFailuresPerAccount; i++)
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => database.Send(new LoginCommand(Admin, "wrong-password", "10.0.0.2")));

        // The next attempt is refused as rate-limited, not unauthorized, even with the right
        // password.
        await Assert.ThrowsAsync<LoginRateLimitedException>(() => database.Send(new LoginCommand(Admin, PostgresDatabase.AdminPassword, "10.0.0.2")));
    }

    [Fact]
    public async Task Refresh_rotates_and_a_reused_token_signs_out_every_session()
    {
        var login = await database.Send(new LoginCommand(Admin, PostgresDatabase.AdminPassword, "10.0.0.3"));
        var rotated = await database.Send(new RefreshAccessTokenCommand(login.RefreshToken));
        // Each refresh hands out a new refresh token.
        Assert.NotEqual(login.RefreshToken, rotated.RefreshToken);

        // Presenting the already rotated token counts as reuse and is refused.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => database.Send(new RefreshAccessTokenCommand(login.RefreshToken)));
        // The reuse revoked the rotated token too.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => database.Send(new RefreshAccessTokenCommand(rotated.RefreshToken)));
    }

    [Fact]
    public async Task Change_password_replaces_the_hash_and_clears_must_change()
    {
        // The user is written straight through the repository with a hasher-made hash and the
        // tenant's first listed role.
        var roleId = (await database.With<IUserRepository, IReadOnlyList<RoleSummaryDto>>(r => r.ListRolesAsync(PostgresDatabase.TenantId)))[0].Id;
        var userId = await database.With<IUserRepository, Guid>(r => r.CreateAsync(PostgresDatabase.TenantId,
            "changer@portal.example", "Changer", new Argon2PasswordHasher().Hash("old-password-1"), roleId));
        // A wrong current password gives PasswordChangeRejectedException, not
        // UnauthorizedAccessException, and changes nothing.
        await Assert.ThrowsAsync<PasswordChangeRejectedException>(() =>
            database.Send(new ChangePasswordCommand(userId, PostgresDatabase.TenantId, "not-the-password", "new-password-1")));

        var changed = await database.Send(new ChangePasswordCommand(userId, PostgresDatabase.TenantId, "old-password-1", "new-password-1"));

        Assert.False(changed.MustChangePassword);
        // After the change the old password no longer signs in.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => database.Send(new LoginCommand("changer@portal.example", "old-password-1", "10.0.0.4")));
        Assert.NotNull((await database.Send(new LoginCommand("changer@portal.example", "new-password-1", "10.0.0.4"))).AccessToken);
    }

    /// <summary>
    /// Every stored value here must make Verify return false. None may throw, whether malformed or
    /// masked.
    /// </summary>
    [Theory]
    [InlineData("4.65536.2.AAAAAAAAAAAAAAAAAAAAAA==.AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=")]
    [InlineData("not-a-hash")]
    [InlineData("4.65536.2.***.***")]
    public void Hasher_refuses_a_hash_it_did_not_make_without_throwing(string stored)
        => Assert.False(new Argon2PasswordHasher().Verify("any-password", stored));

    [Fact]
    public void Hasher_verifies_its_own_hash_in_the_login_format()
    {
        var hasher = new Argon2PasswordHasher();
        var hash = hasher.Hash("correct horse");
        // The hash starts with the same fixed dotted prefix the theory above uses.
        Assert.StartsWith("4.65536.2.", hash);
        Assert.True(hasher.Verify("correct horse", hash));
        // Only the case of the last letter differs, so verification is case-sensitive.
        Assert.False(hasher.Verify("correct horsE", hash));
    }
}
