using System.Diagnostics;
using System.Net.NetworkInformation;
using VelriNor.Server.Application.ServerSettings;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;

namespace VelriNor.Server.Infrastructure.ServerSettings;

/// <summary>
/// The machine the server runs on. Restart needs the server to run as its Windows service (the
/// service manager starts it again); the firewall rule needs the Windows firewall. Elsewhere both
/// report "not available". The port check works everywhere.
/// </summary>
public sealed class WindowsServerHost(ILogger<WindowsServerHost> logger) : IServerHost
{
    private const string FirewallRuleName = "VelriNor Server";

    /// <summary>
    /// Both conditions are required. On Windows, outside the service manager, there is nothing to
    /// start the server again.
    /// </summary>
    public bool CanRestart => OperatingSystem.IsWindows() && WindowsServiceHelpers.IsWindowsService();

    public bool IsPortInUse(int port)
        => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(endpoint => endpoint.Port == port);

    public OperationStep ScheduleRestart()
    {
        if (!CanRestart)
            return OperationStep.NotAvailable("Restart", "The server isn't running as its Windows service, so it can't restart itself.");

        // A separate process waits for the response to go out, then restarts the service.
        var startInfo = new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList passes each item as its own argument, so the command text reaches
        // PowerShell as one -Command value. The service name sits inside single quotes in that
        // script.
        foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-Command",
                     $"Start-Sleep -Seconds 2; Restart-Service -Name '{ServerSettingsOptions.ServiceName}' -Force" })
            startInfo.ArgumentList.Add(argument);
        try
        {
            // The child is not awaited. Its handle is released at once and the child keeps
            // running, so "Ok" means the restart was launched, not completed.
            Process.Start(startInfo)?.Dispose();
            return OperationStep.Ok("Restart", "The server restarts in a few seconds.");
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            logger.LogWarning(e, "Scheduling the restart failed.");
            return OperationStep.Failed("Restart", "The restart could not be scheduled: " + e.Message);
        }
    }

    public OperationStep UpdateFirewall(int serverPort, int webPort)
    {
        if (!OperatingSystem.IsWindows())
            return OperationStep.NotAvailable("Firewall", "There is no Windows firewall on this host.");

        // Equal ports collapse to one, so 8080 and 8080 give "8080", while 8080 and 443 give
        // "8080,443".
        var ports = string.Join(',', new[] { serverPort, webPort }.Distinct());
        // The delete result is ignored because it fails when no rule exists yet. Deleting first
        // leaves exactly one rule with this name instead of adding a duplicate on every call.
        RunNetsh("advfirewall", "firewall", "delete", "rule", $"name={FirewallRuleName}");
        var (exitCode, output) = RunNetsh("advfirewall", "firewall", "add", "rule", $"name={FirewallRuleName}",
            "dir=in", "action=allow", "protocol=TCP", $"localport={ports}");
        return exitCode == 0
            ? OperationStep.Ok("Firewall", $"Inbound TCP {ports} allowed.")
            : OperationStep.Failed("Firewall", $"netsh failed (exit code {exitCode}): {output}");
    }

    private (int ExitCode, string Output) RunNetsh(params string[] arguments)
    {
        var startInfo = new ProcessStartInfo("netsh") { WorkingDirectory = Environment.SystemDirectory };
        foreach (var argument in arguments)
            startInfo.ArgumentList.Add(argument);
        try
        {
            // This blocks the calling thread for up to 30 seconds per netsh call, because this
            // method and its callers are synchronous.
            var result = ProcessRunner.RunAsync(startInfo, TimeSpan.FromSeconds(30)).GetAwaiter().GetResult();
            return (result.ExitCode, result.Output);
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            logger.LogWarning(e, "netsh could not run.");
            // -1 with the exception message stands in when netsh could not be started at all.
            return (-1, e.Message);
        }
    }
}
