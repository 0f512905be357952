namespace VelriNor.Server.Application.Sessions;

/// <summary>One JPEG-encoded screen frame from the agent, with its pixel size.</summary>
public record ScreenFrameDto(byte[] JpegData, int Width, int Height);
