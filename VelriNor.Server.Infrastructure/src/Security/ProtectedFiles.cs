using System.Security.AccessControl;
using System.Security.Principal;

namespace VelriNor.Server.Infrastructure.Security;

/// <summary>
/// The server's per-machine data folder (TLS certificate, data-protection keys, licensing markers)
/// and the writes of its private files. On Windows the folders are limited to SYSTEM and the
/// Administrators; elsewhere the file modes do the same (0700 folders, 0600 private files, 0644 public ones).
/// </summary>
public static class ProtectedFiles
{
    public static string ServerDataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VelriNor", "Server");

    public static void EnsureProtectedDirectory(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return;
        if (OperatingSystem.IsWindows())
        {
            var security = new DirectorySecurity();
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            {
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            }
            var directory = Directory.CreateDirectory(path);
            directory.SetAccessControl(security);
            return;
        }
        Directory.CreateDirectory(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>A private file (a key, a PFX): readable by the service account only.</summary>
    public static void WriteProtected(string path, byte[] content)
    {
        EnsureProtectedDirectory(Path.GetDirectoryName(path));
        if (OperatingSystem.IsWindows())
        {
            File.WriteAllBytes(path, content);
            return;
        }
        using var stream = new FileStream(path, new FileStreamOptions
        {
            Mode = FileMode.Create,
            Access = FileAccess.Write,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
        });
        stream.Write(content);
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    /// <summary>A file others read (the certificate pin for the installer and the clients).</summary>
    public static void WritePublicReadable(string path, string text)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        File.WriteAllText(path, text);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
    }
}
