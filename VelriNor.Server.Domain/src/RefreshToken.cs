/*
 * Stores a user's refresh token by hash. IsActive is true only while RevokedAt is null and
 * ExpiresAt is later than the current UTC time.
 */
namespace VelriNor.Server.Domain;

public class RefreshToken
{
    public Guid Id { get; private set; } = Guid.NewGuid();
    public required Guid UserId { get; set; }
    public required string TokenHash { get; set; }
    public required DateTimeOffset ExpiresAt { get; set; }
    public DateTimeOffset? RevokedAt { get; set; }
    public DateTimeOffset CreatedAt { get; private set; } = DateTimeOffset.UtcNow;

    public bool IsActive => RevokedAt == null && ExpiresAt > DateTimeOffset.UtcNow;
}
