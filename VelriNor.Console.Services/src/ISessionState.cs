/*
 * Contract for the signed-in session: tokens, expiry and display name. SetSession replaces them
 * together and Clear drops them, and each change can be observed through Changed.
 */
namespace VelriNor.Console.Services;

public interface ISessionState
{
    string? AccessToken { get; }
    string? RefreshToken { get; }
    DateTimeOffset AccessTokenExpiresAt { get; }
    string? DisplayName { get; }
    bool IsAuthenticated { get; }
    event Action? Changed;
    void SetSession(string accessToken, string refreshToken, DateTimeOffset accessTokenExpiresAt, string displayName);
    void Clear();
}
