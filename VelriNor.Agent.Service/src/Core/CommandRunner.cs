using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;
using VelriNor.Agent.SessionHost;
using VelriNor.Shared.Contracts.Grpc;

namespace VelriNor.Agent.Core;

/// <summary>
/// Carries out one operator command on this computer and says how it went: messages and chat lines on the desktop
/// (<see cref="SessionDesktop"/>), the power actions and restrictions by the console's <c>PowerActionKind</c> and
/// <c>RestrictionActionKind</c> names (which the remote session's control messages carry too), processes, programs and
/// URLs. A fault becomes a failed result with its reason.
/// </summary>
internal static class CommandRunner
{
    private const string UsbStorageKey = @"SYSTEM\CurrentControlSet\Services\USBSTOR";

    public static CmdResult Run(AgentCommand command, SessionDesktop desktop)
    {
        var payload = "";
        var (succeeded, message) = command.KindCase switch
        {
            AgentCommand.KindOneofCase.ShowMessage => Show(command.ShowMessage, desktop),
            AgentCommand.KindOneofCase.PowerAction => RunPowerAction(desktop, command.PowerAction.Action switch
            {
                PowerActionType.Lock => "LockWorkstation",
                PowerActionType.Restart => "Reboot",
                PowerActionType.Shutdown => "PowerOff",
                var other => other.ToString(),
            }),
            AgentCommand.KindOneofCase.Restriction => RunRestrictionAction(command.Restriction.Action switch
            {
                RestrictionActionType.DisableUsb => "LockUsbDrives",
                RestrictionActionType.EnableUsb => "UnlockUsbDrives",
                var other => other.ToString(),
            }),
            AgentCommand.KindOneofCase.ListProcesses => Attempt(() =>
            {
                var processes = Processes();
                payload = JsonSerializer.Serialize(processes);
                return $"{processes.Count} processes.";
            }),
            AgentCommand.KindOneofCase.KillProcess => Attempt(() => Kill(command.KillProcess.Pid)),
            AgentCommand.KindOneofCase.StartProgram => Attempt(() => Start(command.StartProgram)),
            AgentCommand.KindOneofCase.OpenUrl => Attempt(() => OpenUrl(command.OpenUrl.Url)),
            var other => (false, $"This agent does not carry out {other} commands."),
        };
        return new CmdResult { CommandId = command.CommandId, Succeeded = succeeded, Message = message, PayloadJson = payload };
    }

    /// <summary>Runs a power action by its <c>PowerActionKind</c> name: the lock on the desktop; a reboot or power-off
    /// by Windows' shutdown command, which waits 5 s so the result is reported before it happens (noted on the desktop
    /// elsewhere).</summary>
    public static (bool Succeeded, string Message) RunPowerAction(SessionDesktop desktop, string kind)
    {
        switch (kind)
        {
            case "LockWorkstation":
                desktop.Lock();
                return (true, "Locked.");
            case "Reboot" or "PowerOff" when !OperatingSystem.IsWindows():
                desktop.NotePower(kind == "Reboot" ? "restart" : "shutdown");
                return (true, $"{(kind == "Reboot" ? "Restart" : "Shutdown")} noted on the desktop; not run off Windows.");
            case "Reboot" or "PowerOff":
                return Attempt(() => Shutdown(kind == "Reboot" ? "/r" : "/s"));
            default:
                return (false, $"{kind} is not carried out by this agent.");
        }
    }

    /// <summary>Runs a restriction by its <c>RestrictionActionKind</c> name: USB drives are blocked or allowed on
    /// Windows by the USB storage driver's start type.</summary>
    public static (bool Succeeded, string Message) RunRestrictionAction(string kind)
    {
        if (kind is not ("LockUsbDrives" or "UnlockUsbDrives"))
            return (false, $"{kind} is not carried out by this agent.");
        if (!OperatingSystem.IsWindows())
            return (false, $"USB drives are blocked and allowed on Windows only; this computer runs {RuntimeInformation.OSDescription}.");
        var allowed = kind == "UnlockUsbDrives";
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(UsbStorageKey, writable: true)
                ?? throw new InvalidOperationException($@"HKLM\{UsbStorageKey} is missing.");
            key.SetValue("Start", allowed ? 3 : 4, RegistryValueKind.DWord);
            return (true, allowed ? "USB drives allowed." : "USB drives blocked; a drive already plugged in stays until it is removed.");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    private static (bool, string) Show(CmdShowMessage message, SessionDesktop desktop)
    {
        if (message.AsChat)
            desktop.ShowChat(message.Sender, message.Text);
        else
            desktop.ShowMessage(message.Title, message.Text);
        return (true, message.AsChat ? "Delivered." : "Shown.");
    }

    private static (bool, string) Attempt(Func<string> action)
    {
        try
        {
            return (true, action());
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    private static string Shutdown(string mode)
    {
        using var process = Process.Start(new ProcessStartInfo("shutdown", $"{mode} /t 5") { UseShellExecute = false, CreateNoWindow = true })!;
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"shutdown {mode} failed with exit code {process.ExitCode}.");
        return mode == "/r" ? "Restarting in 5 seconds." : "Shutting down in 5 seconds.";
    }

    private sealed record RunningProcess(int Pid, string Name, long MemoryBytes);

    private static List<RunningProcess> Processes() => [.. Process.GetProcesses().Select(p =>
    {
        using (p)
            return new RunningProcess(p.Id, p.ProcessName, p.WorkingSet64);
    })];

    private static string Kill(int pid)
    {
        using var process = Process.GetProcessById(pid);
        var name = process.ProcessName;
        process.Kill();
        return process.WaitForExit(TimeSpan.FromSeconds(5)) ? $"{name} ({pid}) ended." : $"{name} ({pid}) was told to end.";
    }

    private static string Start(CmdStartProgram program)
    {
        using var process = Process.Start(new ProcessStartInfo(program.Path, program.Arguments) { UseShellExecute = false })!;
        return $"Started {program.Path} (process {process.Id}).";
    }

    private static string OpenUrl(string url)
    {
        using var process = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        return $"Opened {url}.";
    }
}
