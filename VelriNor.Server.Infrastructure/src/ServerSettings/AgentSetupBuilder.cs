using VelriNor.Server.Application.ServerSettings;
using VelriNor.Server.Infrastructure.Computers;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace VelriNor.Server.Infrastructure.ServerSettings;

/// <summary>
/// Rebuilds the agent setup <c>.exe</c> for a changed server address / pin set, by running Inno Setup's ISCC
/// compiler over the bundled agent kit with <c>/DServerAddress</c> and <c>/DServerPin</c> overrides. It builds
/// into a staging folder and only swaps the result into the builds directory on success, so a failed build never
/// leaves a half-written installer in place of the last good one.
/// </summary>
public sealed class AgentSetupBuilder(
    IOptions<ServerSettingsOptions> options,
    IOptions<AgentUpdateOptions> updateOptions,
    ILogger<AgentSetupBuilder> logger) : IAgentSetupBuilder
{
    /// <summary>The file name the bundled setup script produces, both in the kit and on the builds feed.</summary>
    public const string SetupFileName = "VelriNor-Agent-Setup.exe";

    /// <summary>Builds are serialized.</summary>
    private static readonly SemaphoreSlim BuildLock = new(1, 1);

    private string Kit => options.Value.AgentKitDirectory;
    private string Iscc => Path.Combine(Kit, "ISCC", "ISCC.exe");
    private string Script => Path.Combine(Kit, "AgentSetup.iss");
    private string AgentExe => Path.Combine(Kit, "VelriNor.Agent.Service.exe");
    private string SetupPath => Path.Combine(updateOptions.Value.BuildsDirectory, SetupFileName);

    /// <summary>True when the bundled kit is present; false in a dev checkout without one.</summary>
    public bool IsAvailable => File.Exists(Iscc) && File.Exists(Script) && File.Exists(AgentExe);

    /// <summary>When the current setup build was produced, or null when there is no build yet.</summary>
    public DateTimeOffset? LastBuiltAt =>
        File.Exists(SetupPath) ? (DateTimeOffset)File.GetLastWriteTimeUtc(SetupPath) : null;

    /// <summary>
    /// The ISCC argument list for a rebuild. Separate from the build so it can be checked without running ISCC:
    /// the script takes <c>/DServerAddress</c> / <c>/DServerPin</c> / <c>/DEnrollmentToken</c>.
    /// </summary>
    public static IReadOnlyList<string> BuildArguments(
        string serverAddress, IReadOnlyList<string> pins, string enrollmentToken, string agentExe, string outputDirectory, string script) =>
        [
            "/Q",
            $"/DServerAddress={serverAddress}",
            $"/DServerPin={string.Join(',', pins)}",
            // Always passed (possibly empty).
            $"/DEnrollmentToken={enrollmentToken}",
            $"/DAgentExe={agentExe}",
            $"/O{outputDirectory}",
            script,
        ];

    /// <summary>
    /// Builds the setup for the given server address, pin set and enrollment token into a staging folder and
    /// moves it into the builds directory on success.
    /// </summary>
    public async Task<OperationStep> BuildAsync(
        string serverAddress, IReadOnlyList<string> pins, string enrollmentToken, CancellationToken ct = default)
    {
        // Checked before taking the lock, so a missing kit returns at once instead of queuing
        // behind a running build.
        if (!IsAvailable)
        {
            return OperationStep.NotAvailable("Agent setup", "The bundled agent kit isn't installed (not available in dev).");
        }

        // Acquired outside the try: a cancelled wait throws without holding the lock, so the
        // finally must not release it.
        await BuildLock.WaitAsync(ct);
        try
        {
            var buildsDir = updateOptions.Value.BuildsDirectory;
            // Staging sits inside the builds directory so the final move stays within it; one
            // shared folder works because builds are serialized.
            var staging = Path.Combine(buildsDir, ".staging");
            Directory.CreateDirectory(staging);

            // ArgumentList quotes each entry separately, so an address, pin list or path
            // containing spaces stays a single ISCC argument.
            var startInfo = new System.Diagnostics.ProcessStartInfo(Iscc) { WorkingDirectory = Kit };
            foreach (var argument in BuildArguments(serverAddress, pins, enrollmentToken, AgentExe, staging, Script))
            {
                startInfo.ArgumentList.Add(argument);
            }

            var result = await ProcessRunner.RunAsync(startInfo, TimeSpan.FromMinutes(5), ct);

            // Don't log the raw output: ISCC echoes the /D arguments, which carry the enrollment token.
            var built = Path.Combine(staging, SetupFileName);
            // All three are checked, because exit code 0 alone does not prove the installer was
            // written.
            if (result.TimedOut || result.ExitCode != 0 || !File.Exists(built))
            {
                // The empty-token guard is needed because string.Replace throws on an empty search
                // value.
                logger.LogWarning("Rebuilding the agent setup failed (ISCC exit {Exit}): {Output}",
                    result.ExitCode,
                    string.IsNullOrEmpty(enrollmentToken)
                        ? result.Output
                        : result.Output.Replace(enrollmentToken, "***", StringComparison.Ordinal));
                return OperationStep.Failed(
                    "Agent setup",
                    result.TimedOut
                        ? "Building the agent setup timed out."
                        : $"Building the agent setup failed (ISCC exit code {result.ExitCode}). See the server log.");
            }

            // Another request may hold the file for a moment (an in-flight download); retry the swap briefly.
            var attempts = 1;
            // At most five tries: the first four IO failures wait 2 s each (8 s in all), and the
            // fifth propagates while the finally still releases the lock.
            while (true)
            {
                try
                {
                    // The last good installer is replaced only here, after the staged build
                    // succeeded.
                    File.Move(built, SetupPath, overwrite: true);
                    break;
                }
                catch (IOException) when (attempts < 5)
                {
                    await Task.Delay(TimeSpan.FromSeconds(2), ct);
                }
                attempts++;
            }

            logger.LogInformation("Rebuilt the agent setup for {Address} ({PinCount} pin(s)).", serverAddress, pins.Count);
            return OperationStep.Ok("Agent setup", $"Rebuilt for {serverAddress}. \"Add computer\" downloads the new one.");
        }
        finally
        {
            BuildLock.Release();
        }
    }
}
