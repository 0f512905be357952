using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace VelriNor.Shared.Licensing;

/// <summary>Encodes and decodes signed license files.</summary>
public static class LicenseCodec
{
    /// <summary>Magic prefix written by <see cref="Encode" /> and required by the decoders.</summary>
    public const string Prefix = "DVMF1";

    /// <summary>Conventional file extension for license files.</summary>
    public const string FileExtension = ".dvmlic";

    /// <summary>
    ///     Serialises <paramref name="document" /> and signs it with <paramref name="privateKeyPkcs8Base64" />. The document
    ///     is validated first and an invalid one is refused.
    /// </summary>
    public static string Encode(LicenseDocument document, string privateKeyPkcs8Base64)
    {
        // Refusing before signing means no signed file can be one its own decoder rejects.
        var problem = document.Validate();
        if (problem is not null)
        {
            throw new ArgumentException(problem, nameof(document));
        }

        var payload = JsonSerializer.SerializeToUtf8Bytes(document, LicenseJson.Options);
        return SignedText.Sign(Prefix, payload, privateKeyPkcs8Base64);
    }

    /// <summary>Decodes a license file against a single expected signing key.</summary>
    public static bool TryDecode(
        string text,
        string publicKeySpkiBase64,
        [NotNullWhen(true)] out LicenseDocument? document,
        [NotNullWhen(false)] out string? error)
        => TryDecode(text, [publicKeySpkiBase64], out document, out _, out error);

    /// <summary>
    ///     Decodes a license file against the set of possible signing keys. On success, <paramref name="keyId" />
    ///     identifies which key signed it. On failure, <paramref name="error" /> explains why.
    /// </summary>
    public static bool TryDecode(
        string text,
        IReadOnlyList<string> publicKeys,
        [NotNullWhen(true)] out LicenseDocument? document,
        out string? keyId,
        [NotNullWhen(false)] out string? error)
    {
        document = null;

        // The payload reaches the JSON reader only after some key in the set has verified it.
        if (!SignedText.TryVerify(text, Prefix, publicKeys, out var payload, out keyId, out error) ||
            !SignedText.TryReadJson(payload, out LicenseDocument? parsed, out error))
        {
            // Every failure reason gets the same prefix, whichever step produced it.
            error = $"Licence file is invalid: {error}";
            // Reset because verification may have named a key before the JSON step failed.
            keyId = null;
            return false;
        }

        // Signed by a known key is not enough; an inconsistent document is still refused.
        var problem = parsed.Validate();
        if (problem is not null)
        {
            error = $"Licence file is invalid: {problem}";
            keyId = null;
            return false;
        }

        document = parsed;
        return true;
    }
}
