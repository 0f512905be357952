namespace VelriNor.Server.Application.FileTransfer;

/// <summary>
/// A single chunk of an upload in progress. The last chunk of an upload has
/// <c>IsFinal = true</c>. The result of an upload is an
/// <see cref="UploadAckDto"/>.
/// </summary>
public record UploadFileChunkDto(
    string Path,
    byte[] Data,
    bool IsFinal,
    string? Sha256) : FileOpRequestDto;
