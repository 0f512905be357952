/*
 * Handles login and token refresh over gRPC by sending each request to the mediator as a command
 * and mapping the returned auth result into a LoginResponse. Login also passes the caller's IP
 * address. That address comes from the connection, or from a forwarded client IP header when a
 * loopback caller sends a forwarding key that LoopbackLoginForwarding accepts. Unauthorized and
 * rate-limit exceptions from the handlers become gRPC status errors, and other exceptions
 * propagate unchanged.
 */
using System.Net;

using Grpc.Core;

using MediatR;

using VelriNor.Server.Application.Auth;
using VelriNor.Shared.Security;
using VelriNor.Shared.Contracts.Grpc;

namespace VelriNor.Server.Grpc;

/// <summary>gRPC auth endpoints (login, refresh).</summary>
public class AuthServiceImpl(IMediator mediator) : AuthService.AuthServiceBase
{
    private readonly IMediator _mediator = mediator;

    /// <summary>Authenticates an operator by email and password.</summary>
    public override async Task<LoginResponse> Login(LoginRequest request, ServerCallContext context)
    {
        try
        {
            // The IP may be null when the connection has no remote address, and it is passed to
            // the command as is.
            var ip = GetPeerIp(context);
            var result = await _mediator.Send(new LoginCommand(request.Email, request.Password, ip));
            return ToResponse(result);
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new RpcException(new Status(StatusCode.Unauthenticated, ex.Message));
        }
        catch (LoginRateLimitedException ex)
        {
            // A distinct ResourceExhausted status lets clients tell throttled login attempts apart
            // from bad credentials.
            throw new RpcException(new Status(StatusCode.ResourceExhausted, ex.Message));
        }
    }

    /// <summary>Rotates a refresh token for a new access + refresh pair.</summary>
    public override async Task<LoginResponse> Refresh(RefreshRequest request, ServerCallContext context)
    {
        try
        {
            // Refresh sends no IP, so only the login command carries a client address.
            var result = await _mediator.Send(new RefreshAccessTokenCommand(request.RefreshToken));
            return ToResponse(result);
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new RpcException(new Status(StatusCode.Unauthenticated, ex.Message));
        }
    }

    private static string? GetPeerIp(ServerCallContext context)
    {
        var address = context.GetHttpContext().Connection.RemoteIpAddress;
        if (address is not null)
        {
            address = address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
        }
        if (address is not null && IPAddress.IsLoopback(address))
        {
            var forwardingKey = context.RequestHeaders.GetValue("x-bradanex-forwarding-key");
            // The address is replaced only if the key is accepted and the forwarded header parses
            // as an IP; otherwise the loopback address itself is returned.
            if (LoopbackLoginForwarding.IsTrustedKey(forwardingKey)
                && IPAddress.TryParse(context.RequestHeaders.GetValue("x-bradanex-forwarded-client-ip"), out var forwarded))
            {
                address = forwarded.IsIPv4MappedToIPv6 ? forwarded.MapToIPv4() : forwarded;
            }
        }
        return address?.ToString();
    }

    private static LoginResponse ToResponse(AuthResultDto result) => new()
    {
        AccessToken = result.AccessToken,
        RefreshToken = result.RefreshToken,
        AccessTokenExpiresUnixMs = result.AccessTokenExpiresAt.ToUnixTimeMilliseconds(),
        DisplayName = result.DisplayName,
        MustChangePassword = result.MustChangePassword,
    };
}
