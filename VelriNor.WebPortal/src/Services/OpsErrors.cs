using Grpc.Core;

namespace VelriNor.WebPortal.Services;

/// <summary>
///   Turns a failed Server call into a message the portal can show rather than a raw gRPC error.
/// </summary>
public static class OpsErrors
{
    /// <summary>
    /// Lets a caller treat a permission refusal apart from other failures.
    /// </summary>
    public static bool IsDenied(Exception ex) =>
        ex is RpcException { StatusCode: StatusCode.PermissionDenied };

    /// <summary>
    /// Arms match top to bottom. The Server's own detail is shown alone only for argument,
    /// not-found or precondition failures that carry text. Any other gRPC failure reaches the
    /// generic arm.
    /// </summary>
    public static string Describe(Exception ex, string action) => ex switch
    {
        RpcException { StatusCode: StatusCode.PermissionDenied } => $"You don't have permission to {action}.",
        RpcException { StatusCode: StatusCode.InvalidArgument
            or StatusCode.NotFound or StatusCode.FailedPrecondition } rpc
            when rpc.Status.Detail.Length > 0 => rpc.Status.Detail,
        RpcException { StatusCode: StatusCode.DeadlineExceeded or StatusCode.Unavailable } =>
            "The Server is not responding. Try again in a moment.",
        RpcException rpc => $"Couldn't {action} ({rpc.Status.Detail}).",
        _ => $"Couldn't {action}.",
    };
}
