/*
 * Contract for exchanging a refresh token for a new AuthTokens value.
 */
namespace VelriNor.Console.Services;

public interface IAuthRefreshClient
{
    Task<AuthTokens> RefreshAsync(string refreshToken, CancellationToken ct = default);
}
