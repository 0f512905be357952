using System.Security.Cryptography;
using VelriNor.Server.Application.Licensing;
using VelriNor.Shared.Licensing;

namespace VelriNor.Server.Infrastructure.Licensing;

/// <summary>
/// The licence keys this server trusts: <see cref="LicensePublicKey.PartA"/> (<c>name:SPKI</c>), checked
/// against the SHA-256 pin <see cref="LicensePublicKey.Sha256"/> that ships with it. A key that does not
/// match its pin is reported as <see cref="Problem"/>, which marks the licence as tampered.
/// </summary>
public sealed class LicenseIntegrity : ILicenseIntegrity
{
    public LicenseIntegrity()
    {
        var separator = LicensePublicKey.PartA.IndexOf(':');
        var name = separator < 0 ? string.Empty : LicensePublicKey.PartA[..separator];
        var spki = LicensePublicKey.PartA[(separator + 1)..];
        try
        {
            TrustedKeys = [new LicenseTrustedKey(name, spki)];
            var digest = Convert.ToHexStringLower(SHA256.HashData(Convert.FromBase64String(spki)));
            if (!string.Equals(digest, LicensePublicKey.Sha256, StringComparison.OrdinalIgnoreCase))
                Problem = "the embedded licence key does not match its pinned digest";
        }
        catch (FormatException)
        {
            TrustedKeys = [];
            Problem = "the embedded licence key cannot be read";
        }
    }

    public IReadOnlyList<LicenseTrustedKey> TrustedKeys { get; }

    public string? Problem { get; }
}
