namespace VelriNor.Console.Services;

/// <summary>One remote-screen frame: a JPEG image and its size in pixels.</summary>
public sealed record ScreenFrameData(byte[] JpegData, int Width, int Height);
