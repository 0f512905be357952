using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;

// Licensing-service protocol & anti-replay. Every client request carries a fresh random nonce, so one signed response
// answers exactly one request; the response also echoes the installation id, so it cannot be replayed under a different id.

namespace VelriNor.Shared.Licensing;

/// <summary>
/// Nonce generation and signed-response binding checks.
/// </summary>
public static class LicenseServiceProtocol
{
    /// <summary>
    /// 128-bit, base64url without padding.
    /// </summary>
    public static string NewNonce()
    {
        // 16 random bytes are 24 Base64 characters with two padding signs, so 22 after trimming.
        return SignedText.Base64UrlEncode(RandomNumberGenerator.GetBytes(16));
    }

    /// <summary>
    /// Verifies a response against the nonce of the request the caller sent and the installation id the caller presented,
    /// and hands it back; the signature itself is verified by the codec.
    /// </summary>
    public static bool TryVerifyResponse(
        string text,
        string publicKeySpkiBase64,
        ILicenseServiceRequest request,
        [NotNullWhen(true)] out LicenseCheckResponse? response,
        [NotNullWhen(false)] out string? error
    )
    {
        // The single key becomes a one-element trust list, so both forms share one check path.
        return TryVerifyResponse(text, [publicKeySpkiBase64], request, out response, out error);
    }

    /// <summary>
    /// Trust-list form: the response verifies under any of the given keys.
    /// </summary>
    public static bool TryVerifyResponse(
        string text,
        IReadOnlyList<string> publicKeys,
        ILicenseServiceRequest request,
        [NotNullWhen(true)] out LicenseCheckResponse? response,
        [NotNullWhen(false)] out string? error
    )
    {
        // Cleared first so every failure path leaves response null, as NotNullWhen(true) promises.
        response = null;

        // A decode or signature failure stops here with error already set.
        if (!LicenseCheckCodec.TryDecode(text, publicKeys, out var decoded, out _, out error))
        {
            return false;
        }

        // Exact byte comparison, fixed-time — the nonce is the whole anti-replay binding.
        if (
            !CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(decoded.Nonce),
                Encoding.ASCII.GetBytes(request.Nonce)
            )
        )
        {
            error = "the response echoes a different nonce — not the request this was signed for";
            return false;
        }

        // Together with the nonce, this ties the response to this request and this installation.
        if (decoded.InstallationId != request.InstallationId)
        {
            error = "the response is for a different installation id";
            return false;
        }

        // A response checked too long before the request was made cannot be this request's answer.
        if (decoded.CheckedAt < request.RequestedAt - MaxResponseAge)
        {
            // Example: a request at 12:00 gives a cutoff of 11:50, so a response checked at 11:49
            // is rejected here.
            error = "the response is older than the maximum response age — not the request this was signed for";
            return false;
        }

        // Only a response that passed all three binding checks is handed back.
        response = decoded;
        return true;
    }

    /// <summary>
    /// How far before the request's time a response may have been checked and still be accepted.
    /// </summary>
    public static readonly TimeSpan MaxResponseAge = TimeSpan.FromMinutes(10);
}
