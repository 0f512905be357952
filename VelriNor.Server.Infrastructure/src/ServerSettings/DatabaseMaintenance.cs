using System.Globalization;
using VelriNor.Server.Application.ServerSettings;
using VelriNor.Server.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Npgsql;

namespace VelriNor.Server.Infrastructure.ServerSettings;

/// <summary>
/// Backups of the server database with pg_dump (custom format) into the backups folder, and restores
/// queued for the next start: <see cref="PrepareRestore"/> writes a marker that
/// <see cref="PendingRestore"/> consumes before the database is opened.
/// </summary>
public sealed class DatabaseMaintenance(
    VelriNorDbContext db,
    IConfiguration configuration,
    IOptions<ServerSettingsOptions> options,
    ILogger<DatabaseMaintenance> logger) : IDatabaseMaintenance
{
    public const string BackupExtension = ".backup";
    private static readonly TimeSpan BackupTimeout = TimeSpan.FromMinutes(30);

    public string BackupsDirectory => options.Value.BackupsDirectory;

    public string? BackupToolsPath =>
        PostgresTools.Locate(ExeName("pg_dump"), options.Value.PostgresBinDirectory, AppContext.BaseDirectory);

    /// <summary>
    /// A missing connection string becomes an empty string, which is still passed to pg_dump.
    /// </summary>
    private string ConnectionString => configuration.GetConnectionString("VelriNor") ?? string.Empty;

    public async Task<DatabaseDetails> GetDetailsAsync(CancellationToken ct = default)
    {
        var connection = db.Database.GetDbConnection();
        // The method opens the connection only if it was closed and closes only what it opened. A
        // connection that EF already holds open stays open for its owner.
        var opened = connection.State != System.Data.ConnectionState.Open;
        if (opened)
            await connection.OpenAsync(ct);
        try
        {
            await using var size = connection.CreateCommand();
            size.CommandText = "SELECT pg_database_size(current_database())";
            var bytes = Convert.ToInt64(await size.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture);
            await using var version = connection.CreateCommand();
            version.CommandText = "SHOW server_version";
            var serverVersion = Convert.ToString(await version.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture) ?? string.Empty;
            // Only host, port and database go into the label, so credentials in the connection
            // string are not shown.
            var cs = new NpgsqlConnectionStringBuilder(connection.ConnectionString);
            return new DatabaseDetails(bytes, $"{cs.Host}:{cs.Port}/{cs.Database}", serverVersion);
        }
        finally
        {
            if (opened)
                await connection.CloseAsync();
        }
    }

    public async Task<BackupResult> BackupAsync(string reason, CancellationToken ct = default)
    {
        // The reason "Pre-Upgrade 2" gives "velrinor-<yyyyMMdd-HHmmss>-preupgrade2.backup". Two
        // backups with the same reason in the same second get the same name.
        var fileName = $"velrinor-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Sanitize(reason)}{BackupExtension}";
        try
        {
            var pgDump = BackupToolsPath;
            if (pgDump is null)
                return new BackupResult(false, "pg_dump was not found (set ServerSettings:PostgresBinDirectory).", fileName);

            Directory.CreateDirectory(BackupsDirectory);
            var path = Path.Combine(BackupsDirectory, fileName);
            var result = await ProcessRunner.RunAsync(PostgresTools.BuildDump(pgDump, ConnectionString, path), BackupTimeout, ct);
            if (result.TimedOut || result.ExitCode != 0)
            {
                // The partial file is removed so that listing, pruning and restore never see a
                // truncated dump.
                File.Delete(path);
                logger.LogWarning("Backup failed (pg_dump exit {Exit}): {Output}", result.ExitCode, result.Output);
                return new BackupResult(false,
                    result.TimedOut ? "The backup timed out." : $"pg_dump failed (exit code {result.ExitCode}): {result.Output}",
                    fileName);
            }
            logger.LogInformation("Backup {File} written ({Reason}).", fileName, reason);
            return new BackupResult(true, $"Backup {fileName} written.", fileName);
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "Backup failed.");
            return new BackupResult(false, "The backup failed: " + e.Message, fileName);
        }
    }

    public IReadOnlyList<BackupFileInfo> ListBackups()
    {
        if (!Directory.Exists(BackupsDirectory))
            return [];
        // The list is newest first by write time, and Prune relies on this order.
        return new DirectoryInfo(BackupsDirectory).GetFiles("*" + BackupExtension)
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .Select(f => new BackupFileInfo(f.Name, f.Length, new DateTimeOffset(f.LastWriteTimeUtc, TimeSpan.Zero)))
            .ToList();
    }

    public int Prune(int keep)
    {
        var removed = 0;
        // This keeps the newest `keep` files, and a negative value counts as 0, so everything is
        // deleted. With keep 3 and 5 files, the 2 oldest go.
        foreach (var backup in ListBackups().Skip(Math.Max(keep, 0)))
        {
            try
            {
                File.Delete(Path.Combine(BackupsDirectory, backup.FileName));
                removed++;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                logger.LogWarning(e, "Could not delete the old backup {File}.", backup.FileName);
            }
        }
        return removed;
    }

    public OperationStep PrepareRestore(string fileName)
    {
        // The GetFileName check rejects any name with directory parts, so the marker can only name
        // a file directly inside the backups folder.
        if (string.IsNullOrWhiteSpace(fileName) || Path.GetFileName(fileName) != fileName
            || !File.Exists(Path.Combine(BackupsDirectory, fileName)))
            return OperationStep.Failed("Restore", "No such backup.");

        // Writing the marker overwrites any earlier one, so only the last queued restore runs. The
        // old status is cleared so the previous outcome is not shown.
        File.WriteAllText(PendingRestore.MarkerPath(BackupsDirectory), fileName);
        File.Delete(PendingRestore.StatusPath(BackupsDirectory));
        return OperationStep.Ok("Restore", $"{fileName} is restored when the server starts next. Restart the server to restore it.");
    }

    public string? RestoreStatus
    {
        get
        {
            var marker = PendingRestore.MarkerPath(BackupsDirectory);
            // A queued restore takes precedence over the outcome of the last one.
            if (File.Exists(marker))
                return $"Restore of {File.ReadAllText(marker).Trim()} is queued for the next start.";
            var status = PendingRestore.StatusPath(BackupsDirectory);
            return File.Exists(status) ? File.ReadAllText(status).Trim() : null;
        }
    }

    internal static string ExeName(string tool) => OperatingSystem.IsWindows() ? tool + ".exe" : tool;

    private static string Sanitize(string reason)
    {
        // char.IsLetterOrDigit also keeps non-ASCII letters. The result is capped at 32
        // characters, and an empty result becomes "manual".
        var cleaned = new string(reason.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        return cleaned.Length == 0 ? "manual" : cleaned[..Math.Min(cleaned.Length, 32)];
    }
}
