/*
 * Sends commands to computers through the hub's gRPC command service and reads back their reported
 * results. SendAndWaitAsync builds on the other two methods: it sends to one computer, then polls
 * every 400 ms under a token linked to a timeout until a final status or no result comes back.
 * Each call builds a fresh service client from the channel provider's call invoker, so the
 * provider is the only shared state.
 */
using VelriNor.Shared.Contracts.Grpc;

namespace VelriNor.Console.Services;

/// <summary>gRPC client over the hub's AgentCommandService.</summary>
public class AgentCommandClient : IAgentCommandClient
{
    private readonly IServerChannelProvider _channelProvider;

    public AgentCommandClient(IServerChannelProvider channelProvider)
    {
        _channelProvider = channelProvider;
    }

    public async Task<IReadOnlyList<string>> SendAsync(
        IReadOnlyList<string> computerIds, AgentCommand command, CancellationToken ct = default)
    {
        var client = new AgentCommandService.AgentCommandServiceClient(_channelProvider.GetCallInvoker());
        var request = new SendCommandRequest { Command = command };
        request.ComputerIds.AddRange(computerIds);
        var response = await client.SendCommandAsync(request, cancellationToken: ct);
        // Ids come back in the server's response order; no pairing with computerIds is done here.
        return response.Commands.Select(c => c.CommandId).ToList();
    }

    public async Task<IReadOnlyList<AgentCommandResultData>> GetResultsAsync(
        IReadOnlyList<string> commandIds, CancellationToken ct = default)
    {
        var client = new AgentCommandService.AgentCommandServiceClient(_channelProvider.GetCallInvoker());
        var request = new GetCommandResultsRequest();
        request.CommandIds.AddRange(commandIds);
        var response = await client.GetCommandResultsAsync(request, cancellationToken: ct);
        return response.Results
            .Select(r => new AgentCommandResultData(r.CommandId, r.ComputerId, r.Status, r.Message, r.PayloadJson))
            .ToList();
    }

    // Sub-second polling keeps the command wait short without hammering the server.
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(400);

    public async Task<AgentCommandResultData?> SendAndWaitAsync(
        string computerId, AgentCommand command, TimeSpan timeout, CancellationToken ct = default)
    {
        // Every id the server returns for this single target is polled.
        var ids = await SendAsync(new[] { computerId }, command, ct);
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timeout bounds the whole wait, not each call; for example, 5 seconds allows at most
        // twelve 400 ms delays.
        timeoutCts.CancelAfter(timeout);
        try
        {
            AgentCommandResultData? latest;
            do
            {
                // The delay runs before each query, so the first poll comes 400 ms after sending.
                // A timeout during the delay also ends the wait.
                await Task.Delay(PollInterval, timeoutCts.Token);
                var results = await GetResultsAsync(ids, timeoutCts.Token);
                // Only the first result is kept. If the server reports none, the loop stops and
                // null is returned before the timeout.
                latest = results.FirstOrDefault();
            } while (latest is not null && !latest.IsFinal);

            return latest;
        }
        // The linked source also fires when our own ct is cancelled — only a pure
        // timeout (ct still live) maps to "no answer".
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return null; // timed out
        }
    }
}
