namespace VelriNor.Server.Application.FileTransfer;

/// <summary>
/// Common base for the file-operation request DTOs.
/// </summary>
public abstract record FileOpRequestDto;
