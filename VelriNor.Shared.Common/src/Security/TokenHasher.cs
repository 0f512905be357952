using System.Security.Cryptography;
using System.Text;

namespace VelriNor.Shared.Security;

/// <summary>
/// Bearer secrets handed to clients (refresh tokens, agent tokens, relay session tokens). Only
/// <see cref="Hash"/> of a token is stored, and stored hashes are compared ordinally.
/// </summary>
public static class TokenHasher
{
    /// <summary>A fresh 256-bit random token, base64url without padding, so it is safe in URLs and headers.</summary>
    public static string GenerateToken()
    {
        return Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>SHA-256 of the token's UTF-8 bytes, as lowercase hex. Deterministic, so it can be looked up.</summary>
    public static string Hash(string token)
    {
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
    }
}
