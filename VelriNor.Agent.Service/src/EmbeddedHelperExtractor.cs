using System.Diagnostics;
using System.Reflection;
using VelriNor.Agent.Core;

namespace VelriNor.Agent.Service;

/// <summary>Extracts the embedded <c>SessionHost</c> binary into the agent configuration
/// directory so the service can start it. An existing copy of the same size is reused;
/// otherwise running helper processes are stopped and the binary is written again.</summary>
internal static class EmbeddedHelperExtractor {
    private const string ResourceName = "VelriNor.Agent.SessionHost.exe";
    private const string HelperProcessName = "VelriNor.Agent.SessionHost";

    public static SessionHelperPath Resolve() {
        using var resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
        // Dev fallback: if not embedded build, assume helper is next to service output directory.
        if (resourceStream is null) {
            return new SessionHelperPath(Path.Combine(AppContext.BaseDirectory, ResourceName));
        }

        Directory.CreateDirectory(AgentInstaller.ConfigDir);
        var extractedPath = Path.Combine(AgentInstaller.ConfigDir, ResourceName);

        // Only the length is compared, so a changed helper binary of the same size is reused
        // without being rewritten.
        if (File.Exists(extractedPath) && new FileInfo(extractedPath).Length == resourceStream.Length) {
            return new SessionHelperPath(extractedPath);
        }

        // A running helper keeps the file open, so it is stopped first; kill failures are ignored
        // and each wait is capped at 2 seconds.
        KillRunningHelperProcesses();
        ExtractWithRetry(resourceStream, extractedPath);
        return new SessionHelperPath(extractedPath);
    }

    private static void KillRunningHelperProcesses() {
        foreach (var p in Process.GetProcessesByName(HelperProcessName)) {
            try { p.Kill(); p.WaitForExit(2000); } catch { }
        }
    }

    private static void ExtractWithRetry(Stream resourceStream, string extractedPath) {
        const int maxRetries = 5;
        for (var attempt = 1; ; attempt++) {
            try {
                // Rewinds the stream so a retry copies from the start after a partly written
                // attempt.
                resourceStream.Position = 0;
                using (var fileStream = File.Create(extractedPath)) {
                    resourceStream.CopyTo(fileStream);
                    return;
                }
            } catch (IOException) when (attempt < maxRetries) {
                Thread.Sleep(500);
            }
        }
    }
}
