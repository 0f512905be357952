using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace VelriNor.Shared.Security;

/// <summary>
/// The server certificate's pin: the identity agents and consoles trust the server by.
/// </summary>
public static class ServerCertificatePin
{
    /// <summary>
    /// SHA-256 over the certificate's SubjectPublicKeyInfo, standard Base64 (44 characters, never a comma, so a
    /// pin list can be joined with commas).
    /// </summary>
    public static string Compute(X509Certificate2 certificate)
    {
        return Convert.ToBase64String(SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>
    /// An HTTP handler for gRPC channels that accepts the server's certificate when it passes the system's own
    /// validation or when its pin is in <paramref name="pins"/> (read on every handshake). Any other certificate is
    /// refused and its pin handed to <paramref name="onUntrusted"/>, so a client can offer it for confirmation.
    /// </summary>
    public static SocketsHttpHandler CreateHandler(Func<IReadOnlyCollection<string>> pins, Action<string>? onUntrusted)
    {
        return new SocketsHttpHandler
        {
            SslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (_, certificate, _, errors) =>
                {
                    if (errors == SslPolicyErrors.None)
                    {
                        return true;
                    }

                    if (certificate is null)
                    {
                        return false;
                    }

                    var pin = Compute(certificate as X509Certificate2 ?? new X509Certificate2(certificate));
                    if (pins().Contains(pin, StringComparer.Ordinal))
                    {
                        return true;
                    }

                    onUntrusted?.Invoke(pin);
                    return false;
                },
            },
        };
    }
}
