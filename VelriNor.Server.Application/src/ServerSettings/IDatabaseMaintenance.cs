namespace VelriNor.Server.Application.ServerSettings;

/// <summary>The database's size / backups, and backing up / restoring it.</summary>
public interface IDatabaseMaintenance
{
    /// <summary>Where backups are written to / read from.</summary>
    string BackupsDirectory { get; }

    /// <summary>Path to the backup tooling, or null when it isn't available.</summary>
    string? BackupToolsPath { get; }

    /// <summary>
    /// Unlike BackupAsync, this states no failure-in-result rule, so an error here is not promised
    /// to come back as a value.
    /// </summary>
    Task<DatabaseDetails> GetDetailsAsync(CancellationToken ct = default);

    /// <summary>Runs a backup. Never throws – reports failure in the result.</summary>
    Task<BackupResult> BackupAsync(string reason, CancellationToken ct = default);

    /// <summary>The backups on disk, newest first.</summary>
    IReadOnlyList<BackupFileInfo> ListBackups();

    /// <summary>Deletes all but the most recent <paramref name="keep"/> backups; returns how many were removed.</summary>
    int Prune(int keep);

    /// <summary>
    /// Prepares a restore of the named backup. The actual restore runs outside the server, so
    /// this only schedules it and returns what to tell the operator afterwards.
    /// </summary>
    OperationStep PrepareRestore(string fileName);

    /// <summary>The state of a restore scheduled by a previous request, for the page to show.</summary>
    string? RestoreStatus { get; }
}

/// <summary>The server certificate: upload, keep, and retire.</summary>
public interface IServerCertificateStore
{
    /// <summary>
    /// Validates <paramref name="pfx"/> (correct password, holds a private key, usable for TLS server
    /// authentication, not expired) and stages it as the pending certificate. Returns its details and
    /// where it was staged; throws <see cref="ServerSettingsValidationException"/> with the reason it was rejected.
    /// </summary>
    (CertificateDetails Details, string StagedPath) Stage(byte[] pfx, string? password, DateTimeOffset now);

    /// <summary>Details of the certificate staged for install – its password applied, its exact fingerprint for the installer's prompt.</summary>
    CertificateDetails? DescribeStaged(string? configuredPath);
}

/// <summary>The running server's settings file (<c>appsettings.json</c>) – readable and writable (ports, tokens, certificate).</summary>
public interface IServerConfigFile
{
    /// <summary>Where the file lives.</summary>
    string FilePath { get; }

    /// <summary>The value at a configuration key (e.g. <c>Server:Port</c>, <c>Jwt:AccessTokenLifetimeMinutes</c>), or null when absent.</summary>
    string? Get(string key);

    /// <summary>Persists the given changes (a key path to a value, or null to remove the override) into the file.</summary>
    void Update(IReadOnlyDictionary<string, object?> values);

    /// <summary>True when the running server changes with this file – i.e. it was loaded from it.</summary>
    bool IsLoadedByRunningServer { get; }
}

/// <summary>
/// The machine the server runs on – restarting it and the Windows firewall. Kept as its own port
/// so the page can be tested without killing a process or touching the firewall.
/// </summary>
public interface IServerHost
{
    /// <summary>True when restart and firewall rules are available on this host.</summary>
    bool CanRestart { get; }

    /// <summary>Whether something – this server or another process – is listening on a port.</summary>
    bool IsPortInUse(int port);

    /// <summary>Restarts the server (after the response has been sent, so the client still gets its answer).</summary>
    OperationStep ScheduleRestart();

    /// <summary>Points the Windows firewall rule at the given ports, adding the rule if it is missing.</summary>
    OperationStep UpdateFirewall(int serverPort, int webPort);
}

/// <summary>Where each setting is kept, so the page reads and writes in one of two places rather than three.</summary>
public static class ServerConfigKeys
{
    /// <summary>
    /// Colon-separated paths as in .NET configuration: "Server:Port" is the Port entry under the
    /// Server section of appsettings.json. These strings are what IServerConfigFile.Get and Update
    /// take, so renaming one stops values in existing files from being found.
    /// </summary>
    public const string ServerPort = "Server:Port";
    public const string WebPort = "Server:WebPort";
    public const string AgentHost = "Server:AgentHost";
    public const string EnrollmentToken = "Enrollment:SharedToken";
    public const string AccessTokenLifetimeMinutes = "Jwt:AccessTokenLifetimeMinutes";
    public const string WebSessionHours = "WebPortal:SessionHours";
    /// <summary>
    /// Path and password are separate keys, so a new certificate whose password differs needs both
    /// written in the same Update.
    /// </summary>
    public const string CertificatePath = "Tls:CertificatePath";
    public const string CertificatePassword = "Tls:CertificatePassword";
    public const string ConnectionString = "ConnectionStrings:VelriNor";

    /// <summary>The port the server listens on until reconfigured – 5295, VelriNor' own.</summary>
    public const int DefaultServerPort = 5295;
    /// <summary>
    /// Units follow the key names: 15 means access tokens live fifteen minutes, and 8 means a web
    /// session lasts eight hours.
    /// </summary>
    public const int DefaultAccessTokenLifetimeMinutes = 15;
    public const int DefaultWebSessionHours = 8;
}

/// <summary>How a step from a live action or diagnostic turned out.</summary>
public static class StepStatus
{
    /// <summary>
    /// Plain lowercase strings rather than an enum; test against these constants, not literals, so
    /// a spelling change stays in one place.
    /// </summary>
    public const string Ok = "ok";
    public const string Skipped = "skipped";
    /// <summary>
    /// Failed means the step ran and went wrong; NotAvailable means it could not run on this host
    /// at all.
    /// </summary>
    public const string Failed = "failed";

    /// <summary>Needs the server to be run as an installed app – unavailable when running from source.</summary>
    public const string NotAvailable = "not_available";
}
