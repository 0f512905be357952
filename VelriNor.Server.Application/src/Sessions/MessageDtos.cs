/*
 * Positional records carrying control-channel payloads, each derived from ControlMessageDto so
 * that every kind can travel through one channel typed to that base record.
 */
namespace VelriNor.Server.Application.Sessions;

/// <summary>
/// Separate down and up flags for each button, plus a wheel value, let one message carry a move, a
/// press, a release and a scroll together.
/// </summary>
public record MouseControlDto(
    double XFraction,
    double YFraction,
    bool LeftDown,
    bool LeftUp,
    bool RightDown,
    bool RightUp,
    int  WheelDelta
) : ControlMessageDto;

public record KeyboardControlDto(int VkCode, bool KeyDown) : ControlMessageDto;

public record QualityControlDto(int MaxDimension, int JpegQuality) : ControlMessageDto;

public record ClipboardControlDto(string Text) : ControlMessageDto;

public record PowerActionControlDto(string Action) : ControlMessageDto;

public record ChatControlDto(
    string Sender,
    string Text,
    long   TimestampUnixMs
) : ControlMessageDto;

public record RestrictionControlDto(string Action)
    : ControlMessageDto;
