using VelriNor.Shared.Contracts.Grpc;

namespace VelriNor.Console.Services;

/// <summary>One command target's execution record — what the agent reported back.</summary>
public record AgentCommandResultData(
    string CommandId,
    string ComputerId,
    string Status,
    string Message,
    string PayloadJson)
{
    /// <summary>True once the command has a definitive outcome (no further updates).</summary>
    public bool IsFinal => Status is "succeeded" or "failed" or "expired";
}

/// <summary>Sends agent commands to one or more computers and reads the reported
/// outcomes back.</summary>
public interface IAgentCommandClient
{
    /// <summary>Dispatch a command to each listed computer.
    /// Returns the created command ids, one per target.</summary>
    Task<IReadOnlyList<string>> SendAsync(
        IReadOnlyList<string> computerIds, AgentCommand command, CancellationToken ct = default);

    /// <summary>Current outcome for each command id.</summary>
    Task<IReadOnlyList<AgentCommandResultData>> GetResultsAsync(
        IReadOnlyList<string> commandIds, CancellationToken ct = default);

    /// <summary>Fire-and-wait: send one command and poll until it reports a final
    /// outcome or the timeout passes. Null result = timed out / no result reported.</summary>
    Task<AgentCommandResultData?> SendAndWaitAsync(
        string computerId, AgentCommand command, TimeSpan timeout,
        CancellationToken ct = default);
}
