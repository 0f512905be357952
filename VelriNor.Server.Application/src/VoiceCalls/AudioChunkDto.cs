namespace VelriNor.Server.Application.VoiceCalls;

/// <summary>One chunk of PCM audio with its sample rate and channel count.</summary>
public record AudioChunkDto(byte[] PcmData, int SampleRate, int Channels);
