using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using VelriNor.Server.Application.ServerSettings;
using VelriNor.Server.Infrastructure.Security;
using Npgsql;

namespace VelriNor.Server.Infrastructure.ServerSettings;

/// <summary>
/// Locating and building the PostgreSQL tool invocations (pg_dump / pg_restore). Pure and
/// OS-independent so the argument building and the candidate ordering are unit-testable — the
/// actual process launch is left to the caller.
/// </summary>
public static class PostgresTools
{
    /// <summary>
    /// First existing executable: the configured bin directory, then the bundled Postgres that
    /// ships next to the Server directory, then PATH, then the common installer locations. Null when
    /// none exist. Overrides are arguments (not environment reads) so the fallbacks don't depend
    /// on the test machine.
    /// </summary>
    public static string? Locate(string exeName, string? configuredBinDirectory, string serverDirectory,
        string? pathVariable = null, string? programFiles = null)
    {
        // Order is precedence, because the first directory holding the executable wins:
        // configured, then bundled, then PATH, then installer folders.
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(configuredBinDirectory))
            candidates.Add(configuredBinDirectory);
        // The bundled copy sits beside the Server directory, e.g. Server\..\Database\pgsql\bin,
        // normalized by GetFullPath.
        candidates.Add(Path.GetFullPath(Path.Combine(serverDirectory, "..", "Database", "pgsql", "bin")));
        candidates.AddRange((pathVariable ?? Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

        // The installer's layout: C:\Program Files\PostgreSQL\<version>\bin, newest version first.
        var installerRoot = Path.Combine(programFiles ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PostgreSQL");
        // Versions sort by the integer before the first dot, so "16.2" (16) comes before "9.6"
        // (9), which a string sort would reverse. Names that don't parse count as 0 and go last.
        if (Directory.Exists(installerRoot))
            candidates.AddRange(Directory.GetDirectories(installerRoot)
                .OrderByDescending(dir => int.TryParse(Path.GetFileName(dir).Split('.')[0], out var major) ? major : 0)
                .Select(dir => Path.Combine(dir, "bin")));

        // Only the full executable path is tested. When no candidate has the file, the result is
        // null.
        return candidates.Select(dir => Path.Combine(dir, exeName)).FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// pg_dump arguments for the live database: custom format (restorable with pg_restore),
    /// no password prompt ever, connection refused after 15 s rather than hanging. Password goes
    /// through PGPASSWORD, not argv.
    /// </summary>
    public static ProcessStartInfo BuildDump(string pgDump, string connectionString, string outputFile)
    {
        var cs = new NpgsqlConnectionStringBuilder(connectionString);
        var startInfo = Base(pgDump, cs);
        foreach (var arg in new[] { "--format=custom", "--no-password", "--file", outputFile })
            startInfo.ArgumentList.Add(arg);
        // Connection switches follow the format options. Their relative order doesn't matter to
        // pg_dump.
        AddConnection(startInfo, cs);
        return startInfo;
    }

    /// <summary>
    /// pg_restore replacing the live database's contents: --clean --if-exists empties first
    /// (valid for the pg_dump "custom" format — plain SQL dumps can't be restored with pg_restore
    /// at all), --single-transaction means a partial restore rolls back rather than leaving the
    /// schema empty with old data, --exit-on-error makes any statement failure a failure.
    /// </summary>
    public static ProcessStartInfo BuildRestore(string pgRestore, string connectionString, string inputFile)
    {
        var cs = new NpgsqlConnectionStringBuilder(connectionString);
        var startInfo = Base(pgRestore, cs);
        foreach (var arg in new[] { "--clean", "--if-exists", "--no-owner", "--single-transaction", "--exit-on-error", "--no-password" })
            startInfo.ArgumentList.Add(arg);
        AddConnection(startInfo, cs);
        // The dump file is the single positional argument, added after every option.
        startInfo.ArgumentList.Add(inputFile);
        return startInfo;
    }

    private static ProcessStartInfo Base(string exe, NpgsqlConnectionStringBuilder cs)
    {
        var startInfo = new ProcessStartInfo(exe);
        // An empty password sets no PGPASSWORD. Combined with --no-password, a server demanding
        // one makes the tool fail rather than prompt.
        if (!string.IsNullOrEmpty(cs.Password))
            startInfo.Environment["PGPASSWORD"] = cs.Password;
        // This is in seconds and bounds only the connection attempt, not the dump or restore
        // itself.
        startInfo.Environment["PGCONNECT_TIMEOUT"] = "15";
        return startInfo;
    }

    private static void AddConnection(ProcessStartInfo startInfo, NpgsqlConnectionStringBuilder cs)
    {
        startInfo.ArgumentList.Add("--host");
        // A connection string without a host targets localhost.
        startInfo.ArgumentList.Add(string.IsNullOrEmpty(cs.Host) ? "localhost" : cs.Host);
        startInfo.ArgumentList.Add("--port");
        // Invariant culture keeps the port as plain digits whatever the server's locale.
        startInfo.ArgumentList.Add(cs.Port.ToString(CultureInfo.InvariantCulture));
        // With no username, --username is omitted and the tool applies its own default.
        if (!string.IsNullOrEmpty(cs.Username))
        {
            startInfo.ArgumentList.Add("--username");
            startInfo.ArgumentList.Add(cs.Username);
        }
        startInfo.ArgumentList.Add("--dbname");
        // A connection string without a database falls back to "velrinor".
        startInfo.ArgumentList.Add(cs.Database ?? "velrinor");
    }
}
