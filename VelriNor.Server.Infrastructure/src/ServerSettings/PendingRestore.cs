using Microsoft.Extensions.Logging;

namespace VelriNor.Server.Infrastructure.ServerSettings;

/// <summary>
/// Applies a restore that <see cref="DatabaseMaintenance.PrepareRestore"/> queued, before the server
/// opens its database. The marker is removed first, so a failing restore is not retried on every
/// start; the outcome is written where <see cref="DatabaseMaintenance.RestoreStatus"/> reads it. Never throws.
/// </summary>
public static class PendingRestore
{
    /// <summary>
    /// This caps a single pg_restore run. Past it, the status reports a timeout instead of an exit
    /// code.
    /// </summary>
    private static readonly TimeSpan RestoreTimeout = TimeSpan.FromHours(1);

    public static string MarkerPath(string backupsDirectory) => Path.Combine(backupsDirectory, "restore-pending.txt");

    public static string StatusPath(string backupsDirectory) => Path.Combine(backupsDirectory, "restore-status.txt");

    public static async Task ApplyIfPresentAsync(ServerSettingsOptions settings, string connectionString, ILogger logger)
    {
        var marker = MarkerPath(settings.BackupsDirectory);
        if (!File.Exists(marker))
            return;

        string status;
        try
        {
            // GetFileName keeps only the last path segment of the marker's content, so the backup
            // is always looked up inside the backups directory. Trim drops a trailing newline or
            // spaces.
            var fileName = Path.GetFileName(File.ReadAllText(marker).Trim());
            // The marker goes before anything that can fail, so a restore that fails or crashes
            // the process is not attempted again on the next start.
            File.Delete(marker);
            var backup = Path.Combine(settings.BackupsDirectory, fileName);
            var pgRestore = PostgresTools.Locate(DatabaseMaintenance.ExeName("pg_restore"), settings.PostgresBinDirectory, AppContext.BaseDirectory);
            if (!File.Exists(backup))
                status = $"Restore of {fileName} failed: the backup file is missing.";
            else if (pgRestore is null)
                status = $"Restore of {fileName} failed: pg_restore was not found.";
            else
            {
                var result = await ProcessRunner.RunAsync(PostgresTools.BuildRestore(pgRestore, connectionString, backup), RestoreTimeout);
                status = result.TimedOut
                    ? $"Restore of {fileName} failed: it timed out."
                    : result.ExitCode == 0
                        ? $"Restored {fileName} at {DateTimeOffset.UtcNow:yyyy-MM-dd HH:mm} UTC."
                        : $"Restore of {fileName} failed (pg_restore exit code {result.ExitCode}): {result.Output}";
            }
        }
        catch (Exception e)
        {
            // This catches any failure in reading, deleting, locating or running, so the server
            // still starts and the failure ends up in the status file.
            status = "The queued restore failed: " + e.Message;
        }

        logger.LogInformation("{Status}", status);
        try
        {
            // Only IO and access errors are ignored here. The outcome is still in the log line
            // above.
            File.WriteAllText(StatusPath(settings.BackupsDirectory), status);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }
}
