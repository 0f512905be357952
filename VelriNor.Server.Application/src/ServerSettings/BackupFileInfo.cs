namespace VelriNor.Server.Application.ServerSettings;

/// <summary>
/// One file in the configured backup directory. <c>FileName</c> is just the file name (no path);
/// <c>SizeBytes</c> is the on-disk size; <c>CreatedAt</c> is the file's timestamp.
/// </summary>
public sealed record BackupFileInfo(string FileName, long SizeBytes, DateTimeOffset CreatedAt);
