namespace VelriNor.Server.Application.Thumbnails;

/// <summary>
/// The live hub of current thumbnails: the latest frame per computer, broadcast to every
/// connected SPA stream. A frame replaces the computer's previous one.
/// </summary>
public interface IThumbnailHub
{
    /// <summary>Stores the latest frame for a computer and wakes everything subscribed to the hub.</summary>
    void Publish(string computerId, ThumbnailFrameDto frame);

    /// <summary>Waits for thumbnail changes until cancelled - current thumbnails first. Completes (rather than throwing on the normal cancellation path) when <paramref name="ct"/> fires.</summary>
    IAsyncEnumerable<ThumbnailFrameDto> Subscribe(string computerId, CancellationToken ct);
}
