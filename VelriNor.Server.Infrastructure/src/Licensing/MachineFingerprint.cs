using System.Security.Cryptography;
using System.Text;
using VelriNor.Server.Application.Licensing;
using Microsoft.Win32;

namespace VelriNor.Server.Infrastructure.Licensing;

/// <summary>
/// A stable id of this machine: SHA-256 of the Windows MachineGuid, or of the Linux machine-id, or
/// (when neither can be read) of the machine name.
/// </summary>
public sealed class MachineFingerprint : IMachineFingerprint
{
    public string Value { get; } = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(ReadMachineId())));

    private static string ReadMachineId()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (key?.GetValue("MachineGuid") is string guid && guid.Length > 0)
                    return guid;
            }
            foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } id)
                    return id;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }
        return Environment.MachineName;
    }
}
