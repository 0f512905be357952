namespace VelriNor.Server.Application.FileTransfer;

/// <summary>
/// Polymorphic base for a file-transfer operation's result. Each concrete
/// subclass is one outcome: a directory listing, one chunk of a download,
/// an acknowledgement of an upload, or an error.
/// </summary>
public abstract record FileOpResultDto;

/// <summary>
/// One directory listing. <paramref name="Path"/> is the path on the
/// subject computer the listing was produced for.
/// </summary>
public record DirectoryListingDto(string Path, IReadOnlyList<FileEntryDto> Entries) : FileOpResultDto;

/// <summary>
/// One entry within a <see cref="DirectoryListingDto"/>: directory-ness,
/// byte size, modification time in Unix milliseconds.
/// </summary>
public record FileEntryDto(string Name, bool IsDirectory, long SizeBytes, long ModifiedUnixMs);

/// <summary>
/// One chunk of a download in flight. <see cref="IsFinal"/> = <see
/// langword="true"/> on the last chunk; <see cref="Sha256"/> lets the
/// receiver check the streamed file.
/// </summary>
public record FileChunkDto(byte[] Data, bool IsFinal, string? Sha256) : FileOpResultDto;

/// <summary>
/// Failure for a file-transfer op. The <paramref name="Message"/> is
/// operator-facing.
/// </summary>
public record OperationErrorDto(string Message) : FileOpResultDto;

/// <summary>
/// Acknowledgement of an upload, with a success flag and a
/// <see cref="Message"/> for the operator.
/// </summary>
public record UploadAckDto(bool Succeeded, string Message) : FileOpResultDto;
