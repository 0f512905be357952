/*
 * Result of a backup: success flag, message and file name.
 */
namespace VelriNor.Server.Application.ServerSettings;

public sealed record BackupResult(bool Success, string Message, string FileName);
