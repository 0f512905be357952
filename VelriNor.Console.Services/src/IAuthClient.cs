using Grpc.Core;

namespace VelriNor.Console.Services;

/// <summary>
/// AccessTokenExpiresAt is an absolute instant, not a lifetime.
/// </summary>
public record AuthTokens(
    string AccessToken,
    string RefreshToken,
    DateTimeOffset AccessTokenExpiresAt,
    string DisplayName);

public record LoginOutcome(
    bool Success,
    string? ErrorMessage,
    /// <summary>
    /// Certificate fingerprint of an untrusted server that should be offered
    /// for confirmation — non-null only when <see cref="Success"/> is false
    /// for that reason.
    /// </summary>
    string? UntrustedServerPin = null,
    /// <summary>
    /// The login worked but the password is flagged for change.
    /// </summary>
    bool MustChangePassword = false,
    /// <summary>
    /// The server refused the attempt because of too many recent failures.
    /// Distinct from the invalid-credentials copy so the console doesn't
    /// blame the user.
    /// </summary>
    bool RateLimited = false);

public interface IAuthClient
{
    Task<LoginOutcome> LoginAsync(string email, string password, CancellationToken ct = default);
}

/// <summary>
/// Kept apart from IAuthClient so the token manager depends only on the refresh call.
/// </summary>
public interface IAuthRefreshClient
{
    Task<AuthTokens> RefreshAsync(string refreshToken, CancellationToken ct = default);
}

public class AuthClient : IAuthClient, IAuthRefreshClient
{
    // Fallback access-token lifetime used when the server leaves the
    // absolute expiry unset.
    private static readonly TimeSpan AssumedAccessTokenLifetime = TimeSpan.FromMinutes(15);

    private readonly IServerChannelProvider _channelProvider;
    private readonly ISessionState _session;

    public AuthClient(IServerChannelProvider channelProvider, ISessionState session)
    {
        _channelProvider = channelProvider;
        _session = session;
    }

    /// <summary>
    /// The generic message shown for any invalid-credentials outcome
    /// (never-signed-up, disabled, wrong password) — one shared constant so
    /// the copy can't drift apart across call sites.
    /// </summary>
    public const string InvalidCredentialsMessage = "Invalid email or password.";

    /// <summary>
    /// Forwards with no extra call metadata.
    /// </summary>
    public Task<LoginOutcome> LoginAsync(string email, string password, CancellationToken ct = default)
        => LoginAsync(email, password, headers: null, ct);

    /// <summary>
    /// Interactive-login entry point; <paramref name="headers"/> optionally
    /// carries extra call metadata.
    /// </summary>
    public async Task<LoginOutcome> LoginAsync(string email, string password, Metadata? headers, CancellationToken ct = default)
    {
        var client = new VelriNor.Shared.Contracts.Grpc.AuthService.AuthServiceClient(_channelProvider.GetCallInvoker());
        // Start from a clean slate: a PIN left over from an earlier attempt
        // would hide this attempt's untrusted state.
        _channelProvider.TakeUnpinnedServerPin();
        try
        {
            var response = await client.LoginAsync(new VelriNor.Shared.Contracts.Grpc.LoginRequest { Email = email, Password = password }, headers, cancellationToken: ct);
            var tokens = ToTokens(response);
            // The session is stored on every success, including when MustChangePassword is true;
            // the outcome only flags it.
            _session.SetSession(tokens.AccessToken, tokens.RefreshToken, tokens.AccessTokenExpiresAt, tokens.DisplayName);
            return new LoginOutcome(Success: true, ErrorMessage: null, MustChangePassword: response.MustChangePassword);
        }
        catch (RpcException ex) when (ex.StatusCode == StatusCode.Unauthenticated)
        {
            // Distinct from a network failure: InvalidCredentialsMessage deliberately
            // gives no hint about whether the email exists (never-signed-up,
            // disabled, and wrong password are indistinguishable here).
            return new LoginOutcome(Success: false, ErrorMessage: InvalidCredentialsMessage);
        }
        catch (RpcException ex) when (ex.StatusCode == StatusCode.ResourceExhausted)
        {
            // The rate-limit text is the server's status detail, shown as it arrives.
            return new LoginOutcome(Success: false, ErrorMessage: ex.Status.Detail, RateLimited: true);
        }
        catch (RpcException ex)
        {
            // A pending pin is checked only for failures other than Unauthenticated and
            // ResourceExhausted.
            if (_channelProvider.TakeUnpinnedServerPin() is { } untrustedPin)
            {
                // Offer the untrusted leaf's fingerprint for confirmation
                // instead of a dead-end transport error.
                return new LoginOutcome(
                    Success: false,
                    ErrorMessage: "The server's certificate isn't trusted yet.",
                    UntrustedServerPin: untrustedPin);
            }
            // Every other status, including errors raised by a reachable server, is reported as
            // "Could not reach server" with the status detail.
            return new LoginOutcome(Success: false, ErrorMessage: $"Could not reach server: {ex.Status.Detail}");
        }
    }

    /// <summary>
    /// Unlike LoginAsync, this neither catches errors nor writes the session. Exceptions propagate
    /// so AuthTokenManager can sort transient from fatal, and it stores the tokens itself.
    /// </summary>
    public async Task<AuthTokens> RefreshAsync(string refreshToken, CancellationToken ct = default)
    {
        var client = new VelriNor.Shared.Contracts.Grpc.AuthService.AuthServiceClient(_channelProvider.GetCallInvoker());
        var response = await client.RefreshAsync(
            new VelriNor.Shared.Contracts.Grpc.RefreshRequest { RefreshToken = refreshToken }, cancellationToken: ct);
        return ToTokens(response);
    }

    /// <summary>
    /// Refresh replies use the same LoginResponse shape, so both paths share this mapping. A
    /// negative expiry also takes the fallback. The fallback counts from when the response is
    /// mapped, so a reply handled at 12:00 UTC gives 12:15.
    /// </summary>
    private static AuthTokens ToTokens(VelriNor.Shared.Contracts.Grpc.LoginResponse response)
        => new(
            response.AccessToken,
            response.RefreshToken,
            // Absolute expiry when the server sends one; the locally assumed
            // lifetime when the field is unset (0).
            response.AccessTokenExpiresUnixMs > 0
                ? DateTimeOffset.FromUnixTimeMilliseconds(response.AccessTokenExpiresUnixMs)
                : DateTimeOffset.UtcNow.Add(AssumedAccessTokenLifetime),
            response.DisplayName);
}
