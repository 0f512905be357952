using Grpc.Core;

namespace VelriNor.Console.ViewModels.Sessions;

/// <summary>A sentence the operator can act on for a failed session or file call.</summary>
public static class SessionErrors
{
    /// <summary>
    /// The arms are tried in order. The status codes with a fixed sentence come first, then the
    /// server's own detail, then the bare status code. Other exceptions use their message.
    /// </summary>
    public static string Describe(Exception ex) => ex switch
    {
        RpcException { StatusCode: StatusCode.PermissionDenied } =>
            "You don't have permission to do that on this computer.",
        RpcException { StatusCode: StatusCode.Unavailable or StatusCode.DeadlineExceeded } =>
            "The Server isn't reachable right now. Try again in a moment.",
        RpcException { StatusCode: StatusCode.Unauthenticated } =>
            "Your session has expired. Sign in again.",
        RpcException rpc when !string.IsNullOrWhiteSpace(rpc.Status.Detail) => rpc.Status.Detail,
        RpcException rpc => $"The Server refused the request ({rpc.StatusCode}).",
        _ when !string.IsNullOrWhiteSpace(ex.Message) => ex.Message,
        _ => "Something went wrong.",
    };

    public static bool IsDenied(Exception ex) => ex is RpcException { StatusCode: StatusCode.PermissionDenied };

    /// <summary><paramref name="denied"/> for a permission denial, otherwise <see cref="Describe(Exception)"/>.</summary>
    public static string Describe(Exception ex, string denied) => IsDenied(ex) ? denied : Describe(ex);
}
