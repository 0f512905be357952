namespace VelriNor.Server.Application.FileTransfer;

/// <summary>
/// Relayed request: asks for a list of the entries in a directory of the
/// subject computer's filesystem. <paramref name="Path"/> is a path on the
/// subject computer.
/// </summary>
public record ListDirectoryRequestDto(string Path) : FileOpRequestDto;
