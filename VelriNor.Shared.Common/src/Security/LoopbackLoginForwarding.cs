using System.Security.Cryptography;
using System.Text;

namespace VelriNor.Shared.Security;

/// <summary>
/// A secret of this process. The in-process web portal sends it with the browser's address when it signs in
/// over loopback, so the auth service rate-limits by the browser's address; a remote peer cannot know it.
/// </summary>
public static class LoopbackLoginForwarding
{
    /// <summary>New on every process start; never written anywhere.</summary>
    public static string ProcessKey { get; } = TokenHasher.GenerateToken();

    /// <summary>Constant-time comparison with <see cref="ProcessKey"/>; null or empty is never trusted.</summary>
    public static bool IsTrustedKey(string? key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return false;
        }

        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(ProcessKey));
    }
}
