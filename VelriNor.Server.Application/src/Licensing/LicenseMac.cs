using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace VelriNor.Server.Application.Licensing;

/// <summary>S07 — HMAC-SHA256 tamper tag for the locally stored licensing state, keyed per installation.</summary>
/// <remarks>
/// The key is derived from two static halves shipped in the build plus the installation id, so the stored state can
/// only be re-MAC'd by someone who can both edit the database and extract those halves — i.e. a determined attacker
/// (requirements §11.2 calls for tamper <i>detection</i>, not cryptographic immutability). Fields are formatted
/// culture-invariantly so a locale change doesn't forge a mismatch.
/// </remarks>
public static class LicenseMac
{
    // Placeholder secret halves; supply the real 16-byte values.
    private static readonly byte[] SecretA = Convert.FromHexString("00000000000000000000000000000000");
    private static readonly byte[] SecretB = Convert.FromHexString("00000000000000000000000000000000");

    /// <summary>
    /// The key depends on the installation id, so state tagged for one installation fails
    /// verification on another.
    /// </summary>
    private static byte[] KeyFor(Guid installationId) =>
        HMACSHA256.HashData([.. SecretA, .. SecretB], Encoding.UTF8.GetBytes($"dvmf-licensing|{installationId:N}").AsSpan());

    /// <summary>MAC over <paramref name="values"/> for the given <paramref name="purpose"/>, hex-encoded.</summary>
    public static string Compute(Guid installationId, string purpose, params object?[] values)
    {
        // Null values become empty fields; the purpose prefix keeps a "clock" tag from matching a
        // "marker" tag over the same values.
        var input = purpose + "|" + string.Join("|", values.Select(Format));
        // Lower-case hex of the 32-byte hash is 64 characters, the only length Verify accepts.
        return Convert.ToHexString(HMACSHA256.HashData(KeyFor(installationId), Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
    }

    /// <summary>Constant-time check of <paramref name="mac"/> against the fields.</summary>
    public static bool Verify(Guid installationId, string? mac, string purpose, params object?[] values) =>
        mac is { Length: 64 } && CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(mac), Encoding.ASCII.GetBytes(Compute(installationId, purpose, values)));

    /// <summary>The MAC value for the clock high-water mark.</summary>
    public static string HighWaterMac(Guid installationId, DateTimeOffset highWater) => Compute(installationId, "clock", highWater);

    /// <summary>The MAC value for a <see cref="LocalLicensingMarker"/>'s immutable fields.</summary>
    public static string MarkerMac(Guid installationId, string fingerprint, DateTimeOffset trialStartedAt, DateTimeOffset highWater) =>
        Compute(installationId, "marker", fingerprint, trialStartedAt, highWater);

    /// <summary>True when <paramref name="marker"/>'s tag matches its immutable fields (FR-LIC-20).</summary>
    public static bool IsValid(LocalLicensingMarker marker) =>
        Verify(marker.InstallationId, marker.Mac, "marker", marker.Fingerprint, marker.TrialStartedAt, marker.ClockHighWater);

    /// <summary>
    /// DateTimeOffset is reduced to UTC ticks, so the same instant at different offsets gives the
    /// same MAC; Guids use the "N" format, as in the key.
    /// </summary>
    private static string Format(object? value) => value switch
    {
        null => string.Empty,
        DateTimeOffset d => d.UtcTicks.ToString(CultureInfo.InvariantCulture),
        Guid g => g.ToString("N"),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty,
    };
}
