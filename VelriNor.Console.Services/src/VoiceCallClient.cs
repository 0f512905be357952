using VelriNor.Shared.Contracts.Grpc;
using Google.Protobuf;
using Grpc.Core;
using Grpc.Net.Client;
using NAudio.Wave;

namespace VelriNor.Console.Services;

public class VoiceCallClient : IVoiceCallClient
{
    private const int SampleRate = 16000;
    private const int Channels = 1;

    private readonly IServerChannelProvider _channelProvider;

    public VoiceCallClient(IServerChannelProvider channelProvider)
    {
        _channelProvider = channelProvider;
    }

    public IVoiceCall StartCall(string sessionToken, CancellationToken ct = default)
    {
        var client = new VoiceCallService.VoiceCallServiceClient(_channelProvider.GetCallInvoker());
        var headers = new Grpc.Core.Metadata { { "session-token", sessionToken } };
        return new VoiceCall(() => client.StreamAudio(headers, cancellationToken: ct), ct);
    }

    /// <summary>
    /// One live duplex call owning the mic, the speaker, and the two pumps.
    /// A dropped connection must not crash the console, so every transport
    /// error ends playback and frees the audio devices rather than throwing
    /// out of a background read.
    /// </summary>
    private sealed class VoiceCall : IVoiceCall
    {
        private readonly Grpc.Core.AsyncDuplexStreamingCall<AudioChunk, AudioChunk> _call;
        private readonly WaveInEvent? _waveIn;
        private readonly BufferedWaveProvider _playbackBuffer;
        private readonly WaveOutEvent? _waveOut;
        private readonly SemaphoreSlim _writeLock = new(1, 1);
        private readonly Task _readLoop;
        private readonly object _deviceLock = new();
        private bool _devicesStopped;
        private bool _disposing;

        public event Action? Ended;

        public VoiceCall(Func<Grpc.Core.AsyncDuplexStreamingCall<AudioChunk, AudioChunk>> startCall,
            CancellationToken ct)
        {
            var format = new WaveFormat(SampleRate, 16, Channels);

            // Capture and playback use the Windows audio API (winmm.dll); elsewhere the call runs
            // without audio devices.
            HasMicrophone = OperatingSystem.IsWindows() && WaveInEvent.DeviceCount > 0;
            _waveIn = HasMicrophone
                ? new WaveInEvent { WaveFormat = format }
                : null;
            _playbackBuffer = new BufferedWaveProvider(format)
            {
                // Never stall the reader if playback falls behind; drop instead.
                DiscardOnBufferOverflow = true
            };
            _waveOut = OperatingSystem.IsWindows() ? new WaveOutEvent() : null;

            try
            {
                _waveOut?.Init(_playbackBuffer);
                _call = startCall();
            }
            catch
            {
                StopDevices();
                throw;
            }

            if (_waveIn is not null)
            {
                _waveIn.DataAvailable += (_, e) =>
                {
                    if (e.BytesRecorded == 0 || IsMuted) return;

                    var pcm = new byte[e.BytesRecorded];
                    Array.Copy(e.Buffer, pcm, e.BytesRecorded);
                    // Fire-and-forget: DataAvailable runs on the audio
                    // thread and must not block on the network.
                    _ = SafeWriteAsync(new AudioChunk
                    {
                        PcmData = ByteString.CopyFrom(pcm),
                        SampleRate = SampleRate,
                        Channels = Channels
                    });
                };
            }

            try
            {
                _waveOut?.Play();
                _waveIn?.StartRecording();
            }
            catch
            {
                StopDevices();
                _call.Dispose();
                throw;
            }

            _readLoop = ReadLoopAsync(ct);
        }

        private async Task ReadLoopAsync(CancellationToken ct)
        {
            try
            {
                await foreach (var chunk in _call.ResponseStream.ReadAllAsync(ct))
                {
                    var pcm = chunk.PcmData.ToByteArray();
                    _playbackBuffer.AddSamples(pcm, 0, pcm.Length);
                }
            }
            catch
            {
                // Call ended or transport dropped — fall through to teardown.
            }
            finally
            {
                StopDevices();
                if (!_disposing)
                {
                    Ended?.Invoke();
                }
            }
        }

        public bool IsMuted { get; set; }

        public bool HasMicrophone { get; }

        private async Task SafeWriteAsync(AudioChunk chunk)
        {
            await _writeLock.WaitAsync();
            try
            {
                await _call.RequestStream.WriteAsync(chunk);
            }
            catch
            {
                // Stream already closing — ReadLoop's teardown runs soon.
            }
            finally
            {
                _writeLock.Release();
            }
        }

        private void StopDevices()
        {
            lock (_deviceLock)
            {
                if (_devicesStopped) return;
                _devicesStopped = true;
            }

            try { _waveIn?.StopRecording(); } catch { }
            _waveIn?.Dispose();
            try { _waveOut?.Stop(); } catch { }
            _waveOut?.Dispose();
        }

        public async ValueTask DisposeAsync()
        {
            _disposing = true;
            StopDevices();
            await _writeLock.WaitAsync();
            try
            {
                await _call.RequestStream.CompleteAsync();
            }
            catch
            {
                // Already closing.
            }
            finally
            {
                _writeLock.Release();
            }

            try
            {
                await _readLoop;
            }
            catch
            {
                // Everything inside ReadLoopAsync is already guarded; this
                // is only a safety net so cleanup always completes.
            }

            _call.Dispose();
        }
    }
}
