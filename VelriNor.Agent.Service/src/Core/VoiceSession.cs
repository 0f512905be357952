using System.Runtime.Versioning;
using System.Threading.Channels;
using Google.Protobuf;
using Grpc.Core;
using NAudio.Wave;
using VelriNor.Shared.Contracts.Grpc;

namespace VelriNor.Agent.Core;

/// <summary>
/// One voice call (PublishAudio), 16-bit PCM at 16 kHz mono both ways. On Windows the microphone is sent and the
/// operator is played on the speaker through NAudio, as the console's call does; elsewhere, or without devices, the
/// call runs with neither. It ends when the operator hangs up; the agent hangs up, by completing its stream, when it
/// stops.
/// </summary>
internal static class VoiceSession
{
    private const int SampleRate = 16000;
    private static readonly WaveFormat Format = new(SampleRate, 16, 1);

    public static async Task RunAsync(ChannelBase channel, Metadata headers, CancellationToken ct)
    {
        using var call = new VoiceCallService.VoiceCallServiceClient(channel).PublishAudio(headers);
        var speaker = new BufferedWaveProvider(Format) { DiscardOnBufferOverflow = true };
        var microphone = Channel.CreateUnbounded<byte[]>();
        IDisposable? devices = OperatingSystem.IsWindows() ? new Devices(speaker, microphone.Writer) : null;
        var speaking = SpeakAsync(microphone.Reader, call.RequestStream);
        var listening = ListenAsync(call.ResponseStream, speaker);
        try
        {
            await listening.WaitAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The agent stops: it hangs up below.
        }
        finally
        {
            devices?.Dispose();
            microphone.Writer.TryComplete();
        }
        await speaking;
        if (!listening.IsCompleted)
            await call.RequestStream.CompleteAsync();
        await listening;
    }

    private static async Task SpeakAsync(ChannelReader<byte[]> microphone, IClientStreamWriter<AudioChunk> audio)
    {
        try
        {
            await foreach (var pcm in microphone.ReadAllAsync())
                await audio.WriteAsync(new AudioChunk { PcmData = ByteString.CopyFrom(pcm), SampleRate = SampleRate, Channels = 1 });
        }
        catch (Exception ex) when (ex is RpcException or InvalidOperationException)
        {
            // The call ended: what the microphone still gave is dropped.
        }
    }

    private static async Task ListenAsync(IAsyncStreamReader<AudioChunk> audio, BufferedWaveProvider speaker)
    {
        await foreach (var chunk in audio.ReadAllAsync())
            speaker.AddSamples(chunk.PcmData.ToByteArray(), 0, chunk.PcmData.Length);
    }

    /// <summary>The speaker playing <c>speaker</c> and the microphone recording into <c>microphone</c>, each where one exists.</summary>
    [SupportedOSPlatform("windows")]
    private sealed class Devices : IDisposable
    {
        private readonly WaveOut? _output;
        private readonly WaveIn? _input;

        public Devices(IWaveProvider speaker, ChannelWriter<byte[]> microphone)
        {
            if (WaveOut.DeviceCount > 0)
            {
                _output = new WaveOut();
                _output.Init(speaker);
                _output.Play();
            }
            if (WaveIn.DeviceCount > 0)
            {
                _input = new WaveIn { WaveFormat = Format };
                _input.DataAvailable += (_, e) => microphone.TryWrite(e.Buffer[..e.BytesRecorded]);
                _input.StartRecording();
            }
        }

        public void Dispose()
        {
            _input?.Dispose();
            _output?.Dispose();
        }
    }
}
