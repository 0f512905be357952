using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace VelriNor.Shared.Licensing;

/// <summary>
///     Encodes and decodes signed validation responses. Shape mirrors <see cref="LicenseCodec" />, with its own prefix.
/// </summary>
public static class LicenseCheckCodec
{
    /// <summary>Magic prefix written by <see cref="Encode" /> and required by the decoders.</summary>
    public const string Prefix = "DVMC1";

    /// <summary>
    ///     Serialises and signs a validation response. The response is validated first and one that fails is refused, so a
    ///     malformed response cannot go out over a valid signature.
    /// </summary>
    public static string Encode(LicenseCheckResponse response, string privateKeyPkcs8Base64)
    {
        // Validation runs before signing, so no string this produces can fail the check in
        // TryDecode.
        var problem = response.Validate();
        if (problem is not null)
        {
            throw new ArgumentException(problem, nameof(response));
        }

        var payload = JsonSerializer.SerializeToUtf8Bytes(response, LicenseJson.Options);
        return SignedText.Sign(Prefix, payload, privateKeyPkcs8Base64);
    }

    /// <summary>Decodes against a single expected signing key.</summary>
    public static bool TryDecode(
        string text,
        string publicKeySpkiBase64,
        [NotNullWhen(true)] out LicenseCheckResponse? response,
        [NotNullWhen(false)] out string? error)
        => TryDecode(text, [publicKeySpkiBase64], out response, out _, out error);

    /// <summary>
    ///     Decodes against the set of possible signing keys, reporting which one signed. A signature nothing in the set
    ///     verifies is refused.
    /// </summary>
    public static bool TryDecode(
        string text,
        IReadOnlyList<string> publicKeys,
        [NotNullWhen(true)] out LicenseCheckResponse? response,
        out string? keyId,
        [NotNullWhen(false)] out string? error)
    {
        // Cleared up front so every false return leaves response null.
        response = null;

        // Short-circuit order means the JSON is parsed only after a key in the set has verified
        // the signature.
        if (!SignedText.TryVerify(text, Prefix, publicKeys, out var payload, out keyId, out error) ||
            !SignedText.TryReadJson(payload, out LicenseCheckResponse? parsed, out error))
        {
            // Keeps the helper's own reason; the fallback applies only when a failure left error
            // null.
            error ??= "Validation response is malformed.";
            // TryVerify may have set keyId before parsing failed, so a failed decode never reports
            // a signer.
            keyId = null;
            return false;
        }

        // A valid signature proves origin, not consistency, so the Encode check runs again here.
        var problem = parsed.Validate();
        if (problem is not null)
        {
            error = problem;
            keyId = null;
            return false;
        }

        response = parsed;
        return true;
    }
}
