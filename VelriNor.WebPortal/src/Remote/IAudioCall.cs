namespace VelriNor.WebPortal.Remote;

/// <summary>
/// One active duplex audio call with a game process, narrowed to what the browser bridge
/// uses.
/// </summary>
public interface IAudioCall : IAsyncDisposable
{
    /// <summary>Streams the call's serving-side chunks out until the call ends or is aborted.</summary>
    public IAsyncEnumerable<AudioChunkData> ReadAllAsync(CancellationToken ct);

    /// <summary>Sends one captured chunk into the call.</summary>
    public Task SendAsync(byte[] pcm, CancellationToken ct);
}
