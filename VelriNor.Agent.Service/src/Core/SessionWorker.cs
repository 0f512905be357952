using System.Collections.Concurrent;
using Grpc.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using VelriNor.Agent.Grpc;
using VelriNor.Agent.SessionHost;
using VelriNor.Shared.Contracts.Grpc;

namespace VelriNor.Agent.Core;

/// <summary>
/// Keeps WatchSessionRequests open and joins each invite at once (the server waits 60 s for it) with the session's
/// headers: remote control (<see cref="ScreenSession"/>), file transfer (<see cref="FileTransferSession"/>) and voice
/// calls (<see cref="VoiceSession"/>). No page opens a terminal: its invite is only logged. On stop it waits for the
/// sessions to end.
/// </summary>
internal sealed class SessionWorker(
    IAgentChannelFactory channels,
    AgentState state,
    SessionDesktop desktop,
    ILogger<SessionWorker> logger) : BackgroundService
{
    private readonly ConcurrentDictionary<string, Task> _sessions = new();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await AgentStream.KeepOpenAsync(state, logger, "WatchSessionRequests", WatchAsync, stoppingToken);
        await Task.WhenAll(_sessions.Values);
    }

    private async Task WatchAsync(CancellationToken ct)
    {
        using var invites = new SessionBrokerService.SessionBrokerServiceClient(channels.GetChannel()).WatchSessionRequests(
            new WatchSessionRequestsRequest { ComputerId = state.ComputerId, AgentToken = state.AgentToken }, cancellationToken: ct);
        await foreach (var invite in invites.ResponseStream.ReadAllAsync(ct))
            _sessions[invite.SessionToken] = JoinAsync(invite, ct);
    }

    private async Task JoinAsync(SessionInvite invite, CancellationToken ct)
    {
        await Task.Yield();
        var type = invite.SessionType;
        var headers = state.Headers;
        headers.Add("session-token", invite.SessionToken);
        var channel = channels.GetChannel();
        try
        {
            Func<Task>? session = type switch
            {
                "remote_control" => () => new ScreenSession(desktop, logger).RunAsync(channel, headers, ct),
                "file_transfer" => () => FileTransferSession.RunAsync(channel, headers, ct),
                "voice_call" => () => VoiceSession.RunAsync(channel, headers, ct),
                _ => null,
            };
            if (session is null)
            {
                logger.LogInformation("A {Type} session is not served by this agent; its invite is left to expire.", type);
                return;
            }
            logger.LogInformation("Joining the {Type} session.", type);
            await session();
            logger.LogInformation("The {Type} session ended.", type);
        }
        catch (Exception ex)
        {
            if (!ct.IsCancellationRequested)
                logger.LogWarning("The {Type} session failed: {Message}", type, ex is RpcException rpc ? $"{rpc.StatusCode}: {rpc.Status.Detail}" : ex.Message);
        }
        finally
        {
            _sessions.TryRemove(invite.SessionToken, out _);
        }
    }
}
