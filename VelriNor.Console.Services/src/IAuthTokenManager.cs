/*
 * Contract that hands out access tokens, refreshes a stale one, and signals session expiry.
 */
namespace VelriNor.Console.Services;

public interface IAuthTokenManager
{
    Task<string> GetAccessTokenAsync(CancellationToken ct = default);
    Task<bool> RefreshAsync(string staleAccessToken, CancellationToken ct = default);
    event Action? SessionExpired;
}
