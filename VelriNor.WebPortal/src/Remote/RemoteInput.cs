using VelriNor.Console.Services;

namespace VelriNor.WebPortal.Remote;

/// <summary>One decoded message from the browser's remote-screen client; <see cref="RemoteProtocol.Parse"/> makes them.</summary>
public abstract record RemoteInput
{
    /// <summary>Forwards the input to the open screen session.</summary>
    public abstract Task ApplyAsync(IRemoteScreenSession session);
}

/// <summary>One PCM chunk of a browser call: 16 kHz, mono, 16-bit little-endian, as the server's AudioChunk.</summary>
public sealed record AudioChunkData(byte[] PcmData, int SampleRate, int Channels);
