namespace VelriNor.Server.Application.Sessions;

/// <summary>
/// Pairing state shared by the agent's and the console's half of one relayed session, keyed by
/// the server-issued session token. A session whose halves have not both joined within
/// <see cref="JoinTimeout"/> is overdue; the store expires it, which tears both halves down.
/// </summary>
public abstract class RelayBase
{
    /// <summary>How long both halves have to join after the session was created.</summary>
    public static readonly TimeSpan JoinTimeout = TimeSpan.FromSeconds(60);

    private volatile bool _agentJoined;
    private volatile bool _consoleJoined;
    private volatile bool _expired;
    private long _agentJoinedAtTicks;

    protected RelayBase(string sessionToken, string computerId, Guid ownerUserId)
    {
        SessionToken = sessionToken;
        ComputerId = computerId;
        OwnerUserId = ownerUserId;
        CreatedAt = DateTimeOffset.UtcNow;
    }

    public string SessionToken { get; }

    public string ComputerId { get; }

    /// <summary>The user the session was granted to; only that user may join the console half.</summary>
    public Guid OwnerUserId { get; }

    public DateTimeOffset CreatedAt { get; }

    /// <summary>True once the session was expired for not being joined in time.</summary>
    public bool IsExpired => _expired;

    public bool AgentJoined => _agentJoined;

    public bool ConsoleJoined => _consoleJoined;

    /// <summary>When the agent half first joined; null until then.</summary>
    public DateTimeOffset? AgentJoinedAt
    {
        get
        {
            var ticks = Interlocked.Read(ref _agentJoinedAtTicks);
            return ticks == 0 ? null : new DateTimeOffset(ticks, TimeSpan.Zero);
        }
    }

    /// <summary>Cancelled when the session ends, from either half or by expiry.</summary>
    public CancellationTokenSource Teardown { get; } = new();

    public void MarkAgentJoined()
    {
        Interlocked.CompareExchange(ref _agentJoinedAtTicks, DateTimeOffset.UtcNow.UtcTicks, 0);
        _agentJoined = true;
    }

    public void MarkConsoleJoined() => _consoleJoined = true;

    /// <summary>True when a half is still missing more than <see cref="JoinTimeout"/> after creation.</summary>
    public bool IsJoinOverdue(DateTimeOffset now) => !(AgentJoined && ConsoleJoined) && now - CreatedAt > JoinTimeout;

    /// <summary>Ends a session that was not joined in time: tears it down and completes its channels.</summary>
    public void Expire()
    {
        _expired = true;
        Teardown.Cancel();
        CompleteChannels();
    }

    /// <summary>Completes the relay's channels so readers on both halves finish.</summary>
    protected abstract void CompleteChannels();
}
