using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

// ECDSA P-256 / SHA-256 over the exact bytes of "<prefix>.<b64url(body)>". Signature format: IEEE P1363 fixed-width
// r||s (64 raw bytes). Verification never throws on bad or truncated input.

namespace VelriNor.Shared.Licensing;

/// <summary>
/// Helpers for signed text formats that share the same ECDSA-P256 payload-and-signature structure.
/// </summary>
public static class SignedText
{
    // ECDSA P-256 signature carrier constants used by every standalone signed-text format.
    private const int SignatureLength = 64;
    /// <summary>
    /// Counted in characters after Normalize; 65536 is the 64 KiB the error message names.
    /// </summary>
    private const int MaxTextLength = 65536;

    /// <summary>
    /// Signs a payload as <c>prefix.b64url(payload).b64url(signature)</c>.
    /// </summary>
    /// <param name="prefix">Format prefix of the token.</param>
    /// <param name="payload">The exact bytes being signed.</param>
    /// <param name="privateKeyPkcs8Base64">Base64 PKCS#8 ECDSA P-256 private key, as from <see cref="LicenseSigningKey.Generate" />.</param>
    public static string Sign(string prefix, byte[] payload, string privateKeyPkcs8Base64)
    {
        using var key = LicenseSigningKey.ImportPrivate(privateKeyPkcs8Base64);

        // The signed bytes are the ASCII of prefix, a dot and the encoded body, and TryVerify
        // rebuilds the same string from the token's parts.
        var unsignedToken = prefix + "." + Base64UrlEncode(payload);
        // P1363 gives a fixed 64-byte signature, which is the exact length TryVerify demands.
        var signature = key.SignData(Encoding.ASCII.GetBytes(unsignedToken), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

        return unsignedToken + "." + Base64UrlEncode(signature);
    }

    /// <summary>
    /// Verifies <c>prefix.b64url(payload).b64url(signature)</c> under one public key and returns the payload bytes on a valid signature.
    /// </summary>
    /// <param name="text">Candidate payload-and-signature carrier.</param>
    /// <param name="prefix">Expected format prefix, shared by <see cref="Sign" /> and this verifier.</param>
    /// <param name="publicKeySpkiBase64">Base64 X.509 SubjectPublicKeyInfo ECDSA P-256 public key.</param>
    /// <param name="payload">The signed payload bytes, empty on failure.</param>
    /// <param name="error">Human-readable rejection reason, or <see langword="null" /> on success.</param>
    /// <returns>True only when the token is well formed and its signature verifies.</returns>
    public static bool TryVerify(string text, string prefix, string publicKeySpkiBase64, out byte[] payload, out string? error)
    {
        // The single-key form throws away the kid of the matching key.
        return TryVerify(text, prefix, [publicKeySpkiBase64], out payload, out _, out error);
    }

    /// <summary>
    /// Verifies under any of a trust list's keys (the first match wins) and also returns the kid of the key that matched.
    /// The single-key form funnels here.
    /// </summary>
    /// <param name="text">Candidate payload-and-signature carrier.</param>
    /// <param name="prefix">Expected format prefix, shared by <see cref="Sign" /> and this verifier.</param>
    /// <param name="publicKeys">Candidate X.509 SubjectPublicKeyInfo ECDSA P-256 public keys to try in order.</param>
    /// <param name="payload">The signed payload bytes, empty on failure.</param>
    /// <param name="keyId">Fingerprint of the key that verified, or <see langword="null" /> on failure.</param>
    /// <param name="error">Human-readable rejection reason, or <see langword="null" /> on success.</param>
    public static bool TryVerify(string text, string prefix, IReadOnlyList<string> publicKeys, out byte[] payload, out string? keyId, out string? error)
    {
        // Reset first so every failure returns an empty payload and a null kid.
        payload = [];
        keyId = null;

        // Normalize also turns null into an empty string, which the next check rejects.
        text = Normalize(text);

        if (text.Length == 0)
        {
            error = "empty input";
            return false;
        }

        // The limit is checked before splitting, so oversized input is never split or decoded.
        if (text.Length > MaxTextLength)
        {
            error = "input exceeds the 64 KiB limit";
            return false;
        }

        // Split keeps empty segments, so "p.." gives three parts and the empty ones fail decoding.
        var parts = text.Split('.');

        // parts[0] always exists because Split returns at least one element. The prefix is tested
        // before the part count, so a foreign token gets the "not a" message.
        if (!string.Equals(parts[0], prefix, StringComparison.Ordinal))
        {
            error = "not a " + prefix + " token";
            return false;
        }

        if (parts.Length != 3)
        {
            error = "malformed " + prefix + " token";
            return false;
        }

        // An empty body is refused, and the signature must decode to exactly 64 bytes before any
        // key is tried.
        if (!TryBase64UrlDecode(parts[1], out var body) || body.Length == 0 ||
            !TryBase64UrlDecode(parts[2], out var signature) || signature.Length != SignatureLength)
        {
            error = "malformed signature encoding";
            return false;
        }

        // The received prefix and body text are verified as sent; canonical decoding means a
        // re-encoding of the body would give the same text.
        var unsignedToken = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);

        // A kid the signed body advertises is tried first (fingerprint match, never a name claim) — a pure
        // optimization, every trusted key is still tried: a wrong or stripped kid costs only the fallback below.
        var advertised = PeekKid(body);

        // See SafeKeyId's rationale: a malformed configured key is skipped here rather than crashing the verifier. The
        // OrderBy keeps the advertised kid ahead of every non-match (0 < 1), with the sort's stable tie-break
        // preserving the trust list's own order otherwise — no key is ever dropped.
        foreach (var candidate in publicKeys.OrderBy(key => SafeKeyId(key) == advertised ? 0 : 1))
        {
            bool valid;

            try
            {
                // Each candidate is imported fresh and disposed after a single check.
                using var key = LicenseSigningKey.ImportPublic(candidate);

                valid = key.VerifyData(unsignedToken, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException)
            {
                // A candidate that fails to import counts as a non-match, so later keys are still
                // tried.
                valid = false;
            }

            if (valid)
            {
                payload = body;
                // The kid is taken from the key that verified, never from the body. It cannot be
                // null here, because this key's Base64 just imported.
                keyId = SafeKeyId(candidate);
                error = null;
                return true;
            }
        }

        // Also reached when the trust list is empty.
        error = "signature verification failed under every trusted key";
        return false;
    }

    /// <summary>
    /// A key's fingerprint, or <see langword="null" /> if it cannot be derived (not valid Base64). Verifying never fails
    /// merely because one configured key is malformed — one unusable entry of a trust list is skipped.
    /// </summary>
    private static string? SafeKeyId(string publicKey)
    {
        try
        {
            // Only FormatException is caught: Of only decodes Base64 and hashes it, and never
            // parses the key.
            return LicenseKeyId.Of(publicKey);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// The kid the signed body advertises, if its top level is an object with a string-valued <c>kid</c> member — any
    /// other shape (or unparseable JSON) simply has no advertised kid.
    /// </summary>
    private static string? PeekKid(byte[] body)
    {
        try
        {
            // This uses default parser settings, not LicenseJson.Options. The kid only orders the
            // candidates, so a failed parse just means no preferred key.
            using var document = JsonDocument.Parse(body);

            return document.RootElement.ValueKind == JsonValueKind.Object &&
                   document.RootElement.TryGetProperty("kid", out var kid) && kid.ValueKind == JsonValueKind.String
                ? kid.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads a verified payload as JSON under <see cref="LicenseJson.Options" />.
    /// </summary>
    public static bool TryReadJson<T>(byte[] payload, out T? value, out string? error) where T : class
    {
        try
        {
            // Strict options apply: unknown members, missing required members or null in a
            // non-nullable property throw JsonException.
            value = JsonSerializer.Deserialize<T>(payload, LicenseJson.Options);
            // Deserialize gives null for the JSON literal null.
            error = value is null ? "payload holds no JSON object" : null;

            return value is not null;
        }
        catch (JsonException ex)
        {
            value = null;
            error = "invalid payload JSON: " + ex.Message + " (raw payload bytes are authoritative)";

            return false;
        }
    }

    /// <summary>
    /// Trims surrounding whitespace and byte order marks around the carrier text.
    /// </summary>
    /// <param name="text">Carrier text that has not yet been verified.</param>
    public static string Normalize(string? text)
    {
        return (text ?? string.Empty).Trim().Trim('\uFEFF').Trim();
    }

    /// <summary>
    /// Base64 (RFC 4648) without padding, URL alphabet. Unpadded, so the encoding is canonical:
    /// length % 4 == 1 is unrepresentable — rejected on input, never encoded.
    /// </summary>
    /// <param name="bytes">Raw bytes to encode.</param>
    public static string Base64UrlEncode(byte[] bytes)
    {
        // Example: one byte encodes as four standard characters ending in "==", trimmed to two.
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Decodes unpadded RFC 4648 base64url and rejects any other alphabet or non-canonical encoding.
    /// </summary>
    public static bool TryBase64UrlDecode(string text, out byte[] bytes)
    {
        bytes = [];

        // A length of 4n+1 cannot come from whole bytes. '=', '+' and '/' fall outside the
        // accepted alphabet, so padded or standard Base64 is refused.
        if (text.Length == 0 || text.Length % 4 == 1 || !text.All(static b => b >= 'A' && b <= 'Z' || b >= 'a' && b <= 'z' || b >= '0' && b <= '9' || b == '-' || b == '_'))
        {
            return false;
        }

        var padded = text.Replace('-', '+').Replace('_', '/');
        // Restores padding: 22 characters get two '=', 23 get one, and a multiple of 4 gets none.
        padded += new string('=', (4 - padded.Length % 4) % 4);

        try
        {
            bytes = Convert.FromBase64String(padded);
        }
        catch (FormatException)
        {
            return false;
        }

        // Round-trip rejects bad unused-bit padding.
        return Base64UrlEncode(bytes) == text;
    }
}
