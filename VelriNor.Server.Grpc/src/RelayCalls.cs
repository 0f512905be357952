namespace VelriNor.Server.Grpc;

using VelriNor.Server.Application.Auditing;
using VelriNor.Server.Application.Sessions;
using global::Grpc.Core;

/// <summary>Shared pieces of the relayed-stream RPCs: header and owner checks, pumping both directions,
/// the expiry check and the session-end audit.</summary>
internal static class RelayCalls
{
    public static string RequireHeader(ServerCallContext context, string name)
        => context.RequestHeaders.GetValue(name)
           ?? throw new RpcException(new Status(StatusCode.InvalidArgument, $"Missing '{name}' header."));

    /// <summary>Relay ids are only ever handed to the user that created the session.</summary>
    public static void RequireOwner(RelayBase relay, ServerCallContext context)
    {
        if (relay.OwnerUserId != OperatorContext.UserId(context))
        {
            throw new RpcException(new Status(StatusCode.PermissionDenied, "This session was granted to a different user."));
        }
    }

    /// <summary>Pumps both directions of the relay, returning as soon as either pump ends (the session is
    /// over) and tearing the other one down with it.</summary>
    public static async Task PumpUntilEitherEndsAsync(
        CancellationToken token, Func<CancellationToken, Task> first, Func<CancellationToken, Task> second)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        var pumps = new[]
        {
            Task.Run(() => first(cts.Token), cts.Token),
            Task.Run(() => second(cts.Token), cts.Token)
        };
        await Task.WhenAny(pumps);
        await cts.CancelAsync();
        try { await Task.WhenAll(pumps); } catch { /* the ends torn down mid-copy are routine */ }
    }

    /// <summary>The session's computer id when it parses as a Guid.</summary>
    public static Guid? ComputerGuid(RelayBase relay)
        => Guid.TryParse(relay.ComputerId, out var id) ? id : null;

    public static Task LogSessionEndAsync(IAuditLogger auditLogger, ServerCallContext context, RelayBase relay, string sessionType)
        => auditLogger.LogAsync(OperatorContext.TenantId(context), OperatorContext.UserId(context), "session.end",
            "computer", ComputerGuid(relay),
            new { type = sessionType, durationSeconds = (int)(DateTimeOffset.UtcNow - relay.CreatedAt).TotalSeconds, relay.IsExpired });

    /// <summary>Throws DeadlineExceeded when the relay expired before the other side joined.</summary>
    public static void ThrowIfExpired(RelayBase relay)
    {
        if (relay.IsExpired)
        {
            throw new RpcException(new Status(StatusCode.DeadlineExceeded, "The other side did not join the session in time."));
        }
    }
}
