namespace VelriNor.Server.Application.FileTransfer;

/// <summary>
/// Relayed request: asks for the bytes of the file at
/// <paramref name="Path"/> on the subject computer. Each returned
/// <see cref="FileChunkDto"/> carries a slice of the file; the final chunk
/// has <c>IsFinal = true</c> and carries a <c>Sha256</c> value.
/// </summary>
public record DownloadFileRequestDto(string Path) : FileOpRequestDto;
