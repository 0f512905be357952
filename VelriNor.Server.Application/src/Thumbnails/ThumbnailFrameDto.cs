namespace VelriNor.Server.Application.Thumbnails;

/// <summary>The latest JPEG thumbnail of a computer's screen and when it was captured.</summary>
public record ThumbnailFrameDto(string ComputerId, byte[] JpegPayload, DateTimeOffset CapturedAt);
