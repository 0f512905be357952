using Grpc.Core;
using Grpc.Core.Interceptors;
using System.Security.Claims;

namespace VelriNor.Server.Grpc;

/// <summary>Once the principal carries the <c>pwd_change_required</c> claim, every method except the small
/// change/refresh/identity allowlist is rejected.</summary>
public sealed class PasswordChangeRequiredInterceptor : Interceptor
{
    /// <summary>The message sent with the PermissionDenied status.</summary>
    public const string DeniedMessage = "Password change required";

    /// <summary>Methods a password-change-required session may still call: logging in/refreshing (so the
    /// token can be renewed), reading the current user, and changing the password.
    /// Everything else is blocked until the password is changed.</summary>
    private static readonly HashSet<string> AllowedMethods = new(StringComparer.Ordinal)
    {
        "/velrinor.v1.AuthService/Login",
        "/velrinor.v1.AuthService/Refresh",
        "/velrinor.v1.UserService/GetCurrentUser",
        "/velrinor.v1.UserService/ChangePassword"
    };

    /// <summary>
    /// A null principal, or a claim with any value other than "true", never counts as
    /// password-change-required.
    /// </summary>
    public static bool IsPasswordChangeRequired(ClaimsPrincipal? user)
        => user is not null && user.HasClaim("pwd_change_required", "true");

    /// <summary>Throws PermissionDenied when the session is password-change-required and the method is
    /// not in the allowlist. Called identically by the four service handlers below.</summary>
    public static void Check(ClaimsPrincipal? user, string method)
    {
        // Method names match ordinally against the full "/package.Service/Method" path, so an
        // allowlist entry differing in case or package name will not match.
        if (IsPasswordChangeRequired(user) && !AllowedMethods.Contains(method))
        {
            throw new RpcException(new Status(StatusCode.PermissionDenied, DeniedMessage));
        }
    }

    public override Task<TResponse> UnaryServerHandler<TRequest, TResponse>(
        TRequest request, ServerCallContext context, UnaryServerMethod<TRequest, TResponse> continuation)
    {
        // The check runs before the continuation, so a blocked call throws without the handler
        // seeing the request. An unauthenticated principal has no claim and passes this check.
        Check(context.GetHttpContext().User, context.Method);
        return continuation(request, context);
    }

    public override Task<TResponse> ClientStreamingServerHandler<TRequest, TResponse>(
        IAsyncStreamReader<TRequest> requestStream, ServerCallContext context,
        ClientStreamingServerMethod<TRequest, TResponse> continuation)
    {
        // For streaming calls the check runs before anything is read from or written to the
        // streams.
        Check(context.GetHttpContext().User, context.Method);
        return continuation(requestStream, context);
    }

    public override Task ServerStreamingServerHandler<TRequest, TResponse>(
        TRequest request, IServerStreamWriter<TResponse> responseStream, ServerCallContext context,
        ServerStreamingServerMethod<TRequest, TResponse> continuation)
    {
        Check(context.GetHttpContext().User, context.Method);
        return continuation(request, responseStream, context);
    }

    public override Task DuplexStreamingServerHandler<TRequest, TResponse>(
        IAsyncStreamReader<TRequest> requestStream, IServerStreamWriter<TResponse> responseStream,
        ServerCallContext context, DuplexStreamingServerMethod<TRequest, TResponse> continuation)
    {
        Check(context.GetHttpContext().User, context.Method);
        return continuation(requestStream, responseStream, context);
    }
}
