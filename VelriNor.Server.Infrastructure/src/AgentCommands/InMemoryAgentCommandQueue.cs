using System.Collections.Concurrent;
using System.Threading.Channels;
using VelriNor.Server.Application.AgentCommands;

namespace VelriNor.Server.Infrastructure.AgentCommands;

/// <summary>
/// In-memory command queue. One bounded channel per computer for delivery plus a result cache with a
/// retention window for completion confirmations; single-instance only, no cross-restart persistence.
/// </summary>
public sealed class InMemoryAgentCommandQueue(TimeProvider time) : IAgentCommandQueue
{
    /// <summary>How long a command may go unanswered after creation before it is reported as expired.</summary>
    public static readonly TimeSpan CommandLifetime = TimeSpan.FromMinutes(10);

    /// <summary>How long a terminal result stays queryable before pruning.</summary>
    public static readonly TimeSpan ResultRetention = TimeSpan.FromMinutes(15);

    /// <summary>Bounded per-computer delivery backlog; the oldest pending command is dropped past this.</summary>
    public const int MaxPendingPerComputer = 100;

    /// <summary>Upper bound on retained results; oldest are pruned first.</summary>
    public const int MaxResults = 20000;

    /// <summary>Per-command cap on the retained completion message, in characters.</summary>
    public const int MaxMessageChars = 4000;

    /// <summary>Per-command cap on the retained structured result, in characters; larger is discarded.</summary>
    public const int MaxPayloadChars = 2_000_000;

    private readonly ConcurrentDictionary<Guid, Channel<QueuedAgentCommand>> _pending = new();
    private readonly Dictionary<Guid, Entry> _results = [];
    private readonly object _gate = new();

    public void Enqueue(QueuedAgentCommand command)
    {
        lock (_gate)
        {
            Prune();
            _results[command.CommandId] = new Entry(
                command.TenantId,
                command.ComputerId,
                command.CreatedAt,
                "pending",
                string.Empty,
                string.Empty);
        }

        QueueFor(command.ComputerId).Writer.TryWrite(command);
    }

    public async IAsyncEnumerable<QueuedAgentCommand> Subscribe(
        Guid computerId,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        var channel = QueueFor(computerId);
        await foreach (var command in channel.Reader.ReadAllAsync(ct))
        {
            if (time.GetUtcNow() - command.CreatedAt > CommandLifetime)
            {
                SetStatus(command.CommandId, "expired");
                continue;
            }

            SetStatus(command.CommandId, "delivered");
            yield return command;
        }
    }

    public bool ReportResult(Guid computerId, Guid commandId, bool succeeded, string message, string payloadJson)
    {
        lock (_gate)
        {
            if (!_results.TryGetValue(commandId, out var entry) ||
                entry.ComputerId != computerId ||
                IsFinal(entry.Status))
            {
                return false;
            }

            _results[commandId] = entry with
            {
                Status = succeeded ? "succeeded" : "failed",
                Message = Truncate(message, MaxMessageChars),
                PayloadJson = payloadJson.Length > MaxPayloadChars ? string.Empty : payloadJson,
            };

            return true;
        }
    }

    public bool IsInFlight(Guid commandId)
    {
        lock (_gate)
        {
            return _results.TryGetValue(commandId, out var entry)
                && !IsFinal(entry.Status)
                && time.GetUtcNow() - entry.CreatedAt <= CommandLifetime;
        }
    }

    public IReadOnlyList<AgentCommandResultDto> GetResults(Guid tenantId, IReadOnlyCollection<Guid> commandIds)
    {
        var now = time.GetUtcNow();
        var results = new List<AgentCommandResultDto>();
        lock (_gate)
        {
            foreach (var commandId in commandIds.Distinct())
            {
                if (!_results.TryGetValue(commandId, out var entry) || entry.TenantId != tenantId)
                {
                    continue;
                }

                var status = !IsFinal(entry.Status) && now - entry.CreatedAt > CommandLifetime
                    ? "expired"
                    : entry.Status;
                results.Add(new AgentCommandResultDto(commandId, entry.ComputerId, status, entry.Message, entry.PayloadJson));
            }
        }

        return results;
    }

    private Channel<QueuedAgentCommand> QueueFor(Guid computerId) =>
        _pending.GetOrAdd(computerId, _ => Channel.CreateBounded<QueuedAgentCommand>(
            new BoundedChannelOptions(MaxPendingPerComputer) { FullMode = BoundedChannelFullMode.DropOldest }));

    private void SetStatus(Guid commandId, string status)
    {
        lock (_gate)
        {
            if (_results.TryGetValue(commandId, out var entry) && !IsFinal(entry.Status))
            {
                _results[commandId] = entry with { Status = status };
            }
        }
    }

    private void Prune()
    {
        var cutoff = time.GetUtcNow() - ResultRetention;
        foreach (var (key, entry) in _results.Where(r => r.Value.CreatedAt < cutoff).ToList())
        {
            _results.Remove(key);
        }

        if (_results.Count >= MaxResults)
        {
            foreach (var key in _results.OrderBy(r => r.Value.CreatedAt).Take(_results.Count - MaxResults + 1).Select(r => r.Key).ToList())
            {
                _results.Remove(key);
            }
        }
    }

    private static bool IsFinal(string status) => status is
        "succeeded" or "failed" or "expired";

    private static string Truncate(string value, int max) => value.Length > max ? value[..max] : value;

    private sealed record Entry(
        Guid TenantId,
        Guid ComputerId,
        DateTimeOffset CreatedAt,
        string Status,
        string Message,
        string PayloadJson);
}
