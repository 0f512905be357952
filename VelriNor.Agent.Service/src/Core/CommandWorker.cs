using Grpc.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using VelriNor.Agent.Grpc;
using VelriNor.Agent.SessionHost;
using VelriNor.Shared.Contracts.Grpc;

namespace VelriNor.Agent.Core;

/// <summary>
/// The agent's side of operator commands and chat: keeps WatchCommands open (reopened after a drop), carries out each
/// command as it arrives (<see cref="CommandRunner"/>) and reports its result, and sends each chat reply the user writes
/// on the desktop to the operators (SendUserMessage).
/// </summary>
internal sealed class CommandWorker(IAgentChannelFactory channels, AgentState state, SessionDesktop desktop, ILogger<CommandWorker> logger)
    : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.WhenAll(
                AgentStream.KeepOpenAsync(state, logger, "WatchCommands", WatchAsync, stoppingToken),
                SendRepliesAsync(stoppingToken));
        }
        catch (RpcException) when (stoppingToken.IsCancellationRequested)
        {
            // A call cut short by the agent's stop: gRPC reports it as Cancelled, not as an OperationCanceledException.
        }
    }

    private async Task WatchAsync(CancellationToken ct)
    {
        var client = new AgentCommandService.AgentCommandServiceClient(channels.GetChannel());
        using var call = client.WatchCommands(new WatchCommandsRequest(), state.Headers, cancellationToken: ct);
        await foreach (var command in call.ResponseStream.ReadAllAsync(ct))
        {
            var result = CommandRunner.Run(command, desktop);
            logger.LogInformation("Command {CommandId} ({Kind}) {Outcome}: {Message}",
                command.CommandId, command.KindCase, result.Succeeded ? "done" : "failed", result.Message);
            await client.ReportCommandResultAsync(result, state.Headers, cancellationToken: ct);
        }
    }

    private async Task SendRepliesAsync(CancellationToken ct)
    {
        var client = new AgentRegistryService.AgentRegistryServiceClient(channels.GetChannel());
        while (await desktop.ReadReplyAsync(ct) is { } line)
        {
            if (string.IsNullOrWhiteSpace(line))
                continue;
            if (!state.IsEnrolled)
            {
                logger.LogWarning("Chat reply not sent: the agent is not enrolled yet.");
                continue;
            }
            try
            {
                await client.SendUserMessageAsync(new UserMessageRequest { ComputerId = state.ComputerId, AgentToken = state.AgentToken, Text = line },
                    cancellationToken: ct);
            }
            catch (RpcException ex) when (!ct.IsCancellationRequested)
            {
                logger.LogWarning("Chat reply not sent ({Status}): {Message}", ex.StatusCode, ex.Status.Detail);
            }
        }
    }
}
