using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using VelriNor.Shared.Common;
using VelriNor.Shared.Contracts.Grpc;

namespace VelriNor.Agent.Core;

/// <summary>
/// Runs one deployment job in a folder of its own beside state.json. An uploaded package is fetched from
/// GET /packages/{id} with the agent's identity headers and its SHA-256 checked. A script runs in the shell its type
/// names: "powershell" in Windows PowerShell, or pwsh where that is absent; "script" in the system's shell (PowerShell
/// on Windows, as the portal labels it; sh elsewhere). An installer (.msi through msiexec, .exe) runs on Windows only,
/// with its arguments, or else with <see cref="InstallerDetector"/>'s silent ones. The token stops the process tree.
/// </summary>
internal sealed class DeploymentJobRunner(HttpClient http, AgentState state)
{
    public async Task<(bool Succeeded, int ExitCode, string Output)> RunAsync(DeploymentJob job, Func<string, Task> progress, CancellationToken ct)
    {
        var folder = Directory.CreateDirectory(Path.Combine(AgentInstaller.ConfigDir, "deployments", job.DeploymentId)).FullName;
        try
        {
            string? package = null;
            if (job.PackageId is not "")
            {
                await progress("downloading");
                package = await DownloadAsync(job, folder, ct);
            }
            var start = Command(job, package, folder);
            await progress("installing");
            var (exitCode, output) = await ExecuteAsync(start, folder, ct);
            var installer = job.PackageType is "" or "msi" or "exe";
            return (exitCode == 0 || installer && exitCode is 3010 or 1641, exitCode, output);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    private async Task<string> DownloadAsync(DeploymentJob job, string folder, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"/packages/{job.PackageId}");
        foreach (var header in state.Headers)
            request.Headers.Add(header.Key, header.Value);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        var path = Path.Combine(folder, Path.GetFileName(job.FileName));
        await using (var file = File.Create(path))
            await response.Content.CopyToAsync(file, ct);
        await using var read = File.OpenRead(path);
        var sha256 = Convert.ToHexStringLower(await SHA256.HashDataAsync(read, ct));
        return sha256.Equals(job.Sha256, StringComparison.OrdinalIgnoreCase) ? path
            : throw new InvalidDataException($"The downloaded package's SHA-256 is {sha256}, not {job.Sha256}: it was not run.");
    }

    private static ProcessStartInfo Command(DeploymentJob job, string? package, string folder) => job.PackageType switch
    {
        "powershell" => PowerShell(folder, job.Script),
        "script" when OperatingSystem.IsWindows() => PowerShell(folder, job.Script),
        "script" => new("/bin/sh", $"\"{Write(Path.Combine(folder, "deployment.sh"), job.Script, new UTF8Encoding(false))}\""),
        "msi" or "exe" => Installer(job.Script, job.PackageType is "msi", job.Arguments),
        "" when package is not null => Installer(package, InstallerDetector.Detect(package) == InstallerKind.Msi, job.Arguments),
        _ => throw new NotSupportedException($"Unknown package type \"{job.PackageType}\"."),
    };

    /// <summary>The script as a .ps1 with a byte-order mark (Windows PowerShell reads a file without one as ANSI).</summary>
    private static ProcessStartInfo PowerShell(string folder, string script) => new(
        OperatingSystem.IsWindows() ? "powershell.exe" : "pwsh",
        $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{Write(Path.Combine(folder, "deployment.ps1"), script, Encoding.UTF8)}\"");

    private static ProcessStartInfo Installer(string path, bool msi, string arguments)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Installers (.msi, .exe) run on Windows only.");
        return msi
            ? new("msiexec.exe", $"/i \"{path}\" /qn /norestart {arguments}".TrimEnd())
            : new(path, arguments is "" ? InstallerDetector.SilentArguments(InstallerDetector.Detect(path)) ?? "" : arguments);
    }

    private static string Write(string path, string text, Encoding encoding)
    {
        File.WriteAllText(path, text, encoding);
        return path;
    }

    /// <summary>Runs the process in the job's folder and collects its output and errors; the token kills its tree.</summary>
    private static async Task<(int ExitCode, string Output)> ExecuteAsync(ProcessStartInfo start, string folder, CancellationToken ct)
    {
        start.WorkingDirectory = folder;
        start.UseShellExecute = false;
        start.CreateNoWindow = true;
        start.RedirectStandardOutput = start.RedirectStandardError = true;
        var output = new StringBuilder();
        using var process = new Process { StartInfo = start };
        DataReceivedEventHandler take = (_, e) =>
        {
            if (e.Data is not null)
                lock (output) output.AppendLine(e.Data);
        };
        process.OutputDataReceived += take;
        process.ErrorDataReceived += take;
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            await process.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            process.WaitForExit(TimeSpan.FromSeconds(10));
            throw;
        }
        lock (output)
            return (process.ExitCode, output.ToString());
    }
}
