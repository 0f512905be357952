using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using VelriNor.Shared.Security;

namespace VelriNor.Tests.Common;

public class ServerCertificatePinTests
{
    /// <summary>
    /// Backdating the start a day makes the certificate valid already at creation.
    /// </summary>
    private static X509Certificate2 SelfSigned(string name)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256);
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
    }

    [Fact]
    public void Handler_accepts_only_a_pinned_certificate()
    {
        using var pinned = SelfSigned("pinned");
        using var other = SelfSigned("other");
        var pin = ServerCertificatePin.Compute(pinned);
        var untrusted = new List<string>();
        using var handler = ServerCertificatePin.CreateHandler(() => [pin], untrusted.Add);
        var validate = handler.SslOptions.RemoteCertificateValidationCallback!;

        // A pinned certificate passes despite chain errors, since a self-signed certificate never
        // chains to a trusted root.
        Assert.True(validate(this, pinned, null, SslPolicyErrors.RemoteCertificateChainErrors));
        Assert.Empty(untrusted);
        Assert.False(validate(this, other, null, SslPolicyErrors.RemoteCertificateChainErrors));
        // A missing certificate is refused without being reported.
        Assert.False(validate(this, null, null, SslPolicyErrors.RemoteCertificateNotAvailable));
        // Only the refused certificate's pin is reported.
        Assert.Equal([ServerCertificatePin.Compute(other)], untrusted);
        // Pins are joined with commas elsewhere, so a pin must never contain one.
        Assert.DoesNotContain(',', pin);
    }
}
