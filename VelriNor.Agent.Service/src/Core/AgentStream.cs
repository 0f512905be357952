using Grpc.Core;
using Microsoft.Extensions.Logging;

namespace VelriNor.Agent.Core;

/// <summary>
/// Keeps one of the server's streams to the agent (commands, deployments, session invites) open: it waits for the
/// identity that enrolment gives, then reopens the stream after each drop, refusal or end, after a short pause.
/// </summary>
internal static class AgentStream
{
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(5);

    public static async Task KeepOpenAsync(AgentState state, ILogger logger, string name, Func<CancellationToken, Task> watch, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (state.IsEnrolled)
                {
                    await watch(ct);
                    logger.LogInformation("{Stream} ended by the server; reopening.", name);
                }
                await Task.Delay(ReconnectDelay, ct);
            }
            catch (Exception ex) when (ex is OperationCanceledException or RpcException && ct.IsCancellationRequested)
            {
                return; // gRPC reports a call cut short by the agent's stop as Cancelled
            }
            catch (RpcException ex) when (!ct.IsCancellationRequested)
            {
                logger.LogWarning("{Stream} dropped ({Status}): {Message} Reopening in {Delay}.", name, ex.StatusCode, ex.Status.Detail, ReconnectDelay);
                try { await Task.Delay(ReconnectDelay, ct); } catch (OperationCanceledException) { return; }
            }
        }
    }
}
