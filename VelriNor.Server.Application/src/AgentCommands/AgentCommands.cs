/*
 * Turns one send request into one queued command per target computer. The handler removes
 * duplicate ids and rejects an empty list. It then checks with a single count query that every
 * target belongs to the tenant. For each target it enqueues a command with a new id, adds the
 * computer and command id pair to the returned list, and writes an audit entry.
 */
namespace VelriNor.Server.Application.AgentCommands;

using System.Collections.Generic;

/// <summary>One queued command as seen by the controller — returned by the send command.</summary>
public sealed record SentAgentCommand(Guid ComputerId, Guid CommandId);

/// <summary>Sends one command envelope to one or more target computers.</summary>
public record SendAgentCommandsCommand(
    Guid TenantId,
    Guid ActorUserId,
    IReadOnlyList<Guid> ComputerIds,
    string CommandType,
    byte[] Payload,
    object AuditDetail) : MediatR.IRequest<IReadOnlyList<SentAgentCommand>>,
        VelriNor.Server.Application.Licensing.IRequiresOperationalLicense;

/// <summary>
/// Validates that every target belongs to the tenant, then enqueues one
/// <see cref="QueuedAgentCommand"/> per target and audits each send.
/// </summary>
public class SendAgentCommandsCommandHandler :
    MediatR.IRequestHandler<SendAgentCommandsCommand, IReadOnlyList<SentAgentCommand>>
{
    private readonly Computers.IComputerRepository _computers;
    private readonly IAgentCommandQueue _queue;
    private readonly Auditing.IAuditLogger _auditLogger;

    public SendAgentCommandsCommandHandler(
        Computers.IComputerRepository computers,
        IAgentCommandQueue queue,
        Auditing.IAuditLogger auditLogger)
    {
        _computers = computers;
        _queue = queue;
        _auditLogger = auditLogger;
    }

    public async Task<IReadOnlyList<SentAgentCommand>> Handle(SendAgentCommandsCommand request, CancellationToken ct)
    {
        // De-duplicating first keeps the later count check consistent: [A, A, B] becomes 2 ids, so
        // A gets only one command and the repeat does not cause a count mismatch.
        List<Guid> computerIds = [.. request.ComputerIds.Distinct()];
        if (computerIds.Count == 0)
        {
            throw new ArgumentException("No target computers.");
        }
        // Any id that is missing or belongs to another tenant lowers the count. For example, 3 ids
        // with only 2 found throws before anything is enqueued for any target.
        if (await _computers.CountInTenantAsync(request.TenantId, computerIds, ct) != computerIds.Count)
        {
            throw new KeyNotFoundException("One or more target computers were not found.");
        }

        // The result follows the order of the de-duplicated ids.
        List<SentAgentCommand> sent = new(computerIds.Count);
        foreach (Guid computerId in computerIds)
        {
            // Each target gets its own command id, so results reported by different computers can
            // be told apart.
            Guid commandId = Guid.NewGuid();
            _queue.Enqueue(new QueuedAgentCommand(
                commandId, request.TenantId, computerId,
                request.CommandType, request.Payload, DateTimeOffset.UtcNow));
            sent.Add(new SentAgentCommand(computerId, commandId));

            // Auditing runs after each enqueue. If logging throws partway, commands already queued
            // for earlier targets stay queued and no list is returned.
            await _auditLogger.LogAsync(
                request.TenantId,
                request.ActorUserId,
                "command." + request.CommandType,
                targetType: "computer",
                targetId: computerId,
                metadata: new { commandId, request.AuditDetail },
                ct);
        }

        return sent;
    }
}
