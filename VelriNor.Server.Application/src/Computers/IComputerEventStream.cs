namespace VelriNor.Server.Application.Computers;

/// <summary>
/// Publishes computer status/heartbeat changes as summaries, so the application layer
/// and its handlers stay free of persistence-shaped types.
/// </summary>
public interface IComputerEventPublisher
{
    void Publish(ComputerSummaryDto summary);
}

/// <summary>Streams the computer summaries published through <see cref="IComputerEventPublisher"/>.</summary>
public interface IComputerEventStream
{
    /// <summary>
    /// Takes no tenant id, so every subscriber sees all tenants' summaries unless it filters them.
    /// </summary>
    IAsyncEnumerable<ComputerSummaryDto> Subscribe(CancellationToken ct);
}
