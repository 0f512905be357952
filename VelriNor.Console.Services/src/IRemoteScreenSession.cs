/*
 * Contract for one async-disposable remote screen session. Frames arrive as an async stream, while
 * mouse, keyboard, quality, clipboard, power, restriction and chat messages are sent back.
 */
namespace VelriNor.Console.Services;

public interface IRemoteScreenSession : IAsyncDisposable
{
    IAsyncEnumerable<ScreenFrameData> Frames { get; }
    Task SendMouseAsync(double xFraction, double yFraction, bool leftDown, bool leftUp, bool rightDown, bool rightUp, int wheelDelta);
    Task SendKeyboardAsync(int vkCode, bool keyDown);
    Task SendQualityAsync(int maxDimension, int jpegQuality);
    Task SendClipboardAsync(string text);
    Task SendPowerActionAsync(PowerActionKind action);
    Task SendRestrictionActionAsync(RestrictionActionKind action);
    Task SendChatAsync(string text);
}
