using System.Security.Cryptography;

// The kid scheme: 16 lowercase hex characters — the first 8 bytes of SHA-256 over the base64-decoded X.509 SPKI DER.

namespace VelriNor.Shared.Licensing;

/// <summary>
/// Identity of a verifying key — a fingerprint of the actual key material, never a name.
/// </summary>
public static class LicenseKeyId
{
    /// <summary>
    /// Hex characters — 64 bits.
    /// </summary>
    public const int Length = 16;

    /// <summary>
    /// The 16-hex-lowercase kid of a public key in X.509 SPKI Base64 form.
    /// </summary>
    public static string Of(string publicKeySpkiBase64)
    {
        // The hex of the 32-byte hash is 64 characters, and the first 16 are its first 8 bytes.
        // Invalid Base64 throws FormatException.
        return Convert.ToHexStringLower(SHA256.HashData(Convert.FromBase64String(publicKeySpkiBase64)))[..Length];
    }

    /// <summary>
    /// Exactly 16 lowercase hex characters — the only kid form the fingerprint scheme emits.
    /// </summary>
    public static bool IsValid(string? kid)
    {
        if (kid is null || kid.Length != Length)
        {
            return false;
        }

        // Uppercase hex is refused, so a kid can be compared ordinally with the output of Of.
        return kid.All(static c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
    }
}
