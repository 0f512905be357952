using System.Security.Cryptography;

// ECDSA P-256 keys as Base64 X.509 SubjectPublicKeyInfo (public) and PKCS#8 (private). Signatures use IEEE P1363
// fixed-width r||s (64 raw bytes). There is deliberately no file-backed key loader here.

namespace VelriNor.Shared.Licensing;

/// <summary>
/// ECDSA P-256 key generation and formatting helpers for the license formats.
/// </summary>
public static class LicenseSigningKey
{
    /// <summary>
    /// Generates a fresh signing keypair: PKCS#8 (private) and X.509 SubjectPublicKeyInfo (public), both Base64.
    /// </summary>
    public static (string PrivateKeyPkcs8, string PublicKeySpki) Generate()
    {
        // The curve is named explicitly, so the exported pair always passes RequireP256 on import.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        return (Convert.ToBase64String(key.ExportPkcs8PrivateKey()), Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>
    /// The public half of a PKCS#8 private key, as SubjectPublicKeyInfo Base64.
    /// </summary>
    /// <param name="privateKeyPkcs8Base64">Base64 PKCS#8 (e.g. from <see cref="Generate" />).</param>
    public static string PublicKeyOf(string privateKeyPkcs8Base64)
    {
        // Importing through ImportPrivate makes a non-P-256 key throw instead of yielding a public
        // key that ImportPublic would refuse.
        using var key = ImportPrivate(privateKeyPkcs8Base64);

        return Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
    }

    /// <summary>
    /// Imports a PKCS#8 private key, P-256 only.
    /// </summary>
    internal static ECDsa ImportPrivate(string privateKeyPkcs8Base64)
    {
        // The curve comes from the imported data, so the size check can only run after the import.
        var key = ECDsa.Create();

        key.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyPkcs8Base64), out _);
        RequireP256(key);

        return key;
    }

    /// <summary>
    /// Imports an X.509 SubjectPublicKeyInfo public key, P-256 only.
    /// </summary>
    internal static ECDsa ImportPublic(string publicKeySpkiBase64)
    {
        var key = ECDsa.Create();

        // Bad Base64 throws FormatException and bad key data CryptographicException; TryVerify
        // catches both per candidate.
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeySpkiBase64), out _);
        RequireP256(key);

        return key;
    }

    private static void RequireP256(ECDsa key)
    {
        if (key.KeySize != 256)
        {
            // Disposed before throwing, because the caller never receives this instance.
            key.Dispose();

            throw new CryptographicException("not an ECDSA P-256 key");
        }
    }
}
