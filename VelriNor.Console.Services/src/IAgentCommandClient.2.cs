/*
 * Declares how the console sends commands to agents by computer id. Results can be collected in
 * batches by command id, or awaited for a single computer within a timeout.
 */
using VelriNor.Shared.Contracts.Grpc;

namespace VelriNor.Console.Services;

public interface IAgentCommandClient
{
    Task<IReadOnlyList<string>> SendAsync(IReadOnlyList<string> computerIds, AgentCommand command, CancellationToken ct = default);
    Task<IReadOnlyList<AgentCommandResultData>> GetResultsAsync(IReadOnlyList<string> commandIds, CancellationToken ct = default);
    Task<AgentCommandResultData> SendAndWaitAsync(string computerId, AgentCommand command, TimeSpan timeout, CancellationToken ct = default);
}
