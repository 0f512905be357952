namespace VelriNor.Server.Application.Licensing;

/// <summary>
/// The vendor's license-signing public key.
/// </summary>
public static class LicensePublicKey
{
    /// <summary>A SHA-256 hex digest pinned alongside the key.</summary>
    public const string Sha256 = "ea108429db66c399e53fa4e485af5a723d01ae3855b72025cef278374e63b156";

    /// <summary>
    /// Pinned together with Sha256 above; the two values change together.
    /// </summary>
    public const string PartA = "master:MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAESkE++GuL9a9PYA/oYwoKSKl8/EBbZM4AGK4IauB7sXvtpFdWg1HRfDKMnfBa7vktK8NcF0MyU+3AMtp0snxXlA==";
}
