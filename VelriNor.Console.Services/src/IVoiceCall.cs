/*
 * Async-disposable handle to a live voice call with mute, microphone availability and an Ended
 * event.
 */
namespace VelriNor.Console.Services;

public interface IVoiceCall : IAsyncDisposable
{
    bool IsMuted { get; set; }
    bool HasMicrophone { get; }
    event Action? Ended;
}
