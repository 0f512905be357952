using System.Security.Cryptography;
using System.Text;

namespace VelriNor.Agent.Core;

/// <summary>Secrets on disk as a DPAPI envelope ("dpapi:" + base64, machine scope, so the LocalSystem service reads
/// what the installer wrote). Where the OS has no DPAPI, nothing is wrapped and an envelope is not unwrapped.</summary>
internal static class AgentDataProtection
{
    private const string Prefix = "dpapi:";

    public static bool IsEnvelope(string value) => value.StartsWith(Prefix, StringComparison.Ordinal);

    public static string Protect(string plain) => OperatingSystem.IsWindows()
        ? Prefix + Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.LocalMachine))
        : plain;

    /// <summary>The unwrapped value, or null when it cannot be decrypted here (never throws).</summary>
    public static string? TryUnprotect(string envelope)
    {
        if (!OperatingSystem.IsWindows() || !IsEnvelope(envelope))
            return null;
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(envelope[Prefix.Length..]), null, DataProtectionScope.LocalMachine));
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return null;
        }
    }
}
