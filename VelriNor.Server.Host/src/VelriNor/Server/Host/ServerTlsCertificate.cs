/*
 * Chooses the server's TLS certificate at startup and publishes its pin. A configured path equal
 * to the server's imported-certificate location is validated, and if it is unusable the code falls
 * back to the self-signed certificate with a warning. Any other configured path is loaded with the
 * configured password, and its failures propagate. With no path, a P-256 self-signed certificate
 * is generated once, stored protected, and reloaded on later starts. The pin of whichever
 * certificate wins is written to a publicly readable file.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using VelriNor.Server.Infrastructure;
using VelriNor.Server.Infrastructure.Security;
using VelriNor.Shared.Security;

namespace VelriNor.Server.Host;

/// <summary>
/// The server's TLS certificate. Configuration can point at a PKCS#12 file; otherwise the server keeps a local self-signed P-256 certificate.
/// The certificate's pin is the server's identity for pinning and is written as public data.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed record ServerTls(
    X509Certificate2 Certificate,
    string Pin,
    string Source,
    string PinPath,
    bool IsSelfSigned,
    string? Warning = null);

[SupportedOSPlatform("windows")]
internal static class ServerTlsCertificate
{
    /// <summary>
    /// The generated PFX and the pin file share this folder under the server data directory.
    /// </summary>
    private static readonly string TlsDirectory = Path.Combine(ProtectedFiles.ServerDataDirectory, "tls");
    private static readonly string GeneratedPfxPath = Path.Combine(TlsDirectory, "server.pfx");
    private static readonly string PinPath = Path.Combine(TlsDirectory, "server-pin.txt");

    public static ServerTls LoadOrCreate(IConfiguration configuration)
    {
        X509Certificate2 certificate;
        string source;
        string? warning = null;
        // The fallback branch only sees a non-empty path when it was the imported location and
        // TryLoadImported failed, so reason then holds that failure's message.
        var reason = string.Empty;

        var imported = configuration["Tls:CertificatePath"];
        // Short-circuit order makes TryLoadImported run only for the imported location.
        if (!string.IsNullOrWhiteSpace(imported) && IsImported(imported) && TryLoadImported(imported, out var importedCertificate, out reason))
        {
            certificate = importedCertificate;
            source = imported;
        }
        else if (!string.IsNullOrWhiteSpace(imported) && !IsImported(imported))
        {
            // Nothing catches here, so a missing file or wrong password stops LoadOrCreate with
            // the loader's exception.
            certificate = X509CertificateLoader.LoadPkcs12FromFile(imported, configuration["Tls:CertificatePassword"]);
            source = imported;
        }
        else
        {
            if (!string.IsNullOrWhiteSpace(imported))
                warning = $"The imported certificate {imported} can't be used ({reason}); using the self-signed one instead.";

            ProtectedFiles.EnsureProtectedDirectory(TlsDirectory);
            // Generation happens only when the PFX is absent; reusing the stored one keeps the key
            // and pin unchanged across restarts.
            if (!File.Exists(GeneratedPfxPath))
                ProtectedFiles.WriteProtected(GeneratedPfxPath, CreateSelfSignedPfx());

            // Loaded from disk so the same persisted key is used on every start.
            certificate = X509CertificateLoader.LoadPkcs12FromFile(GeneratedPfxPath, null);
            source = GeneratedPfxPath + " (self-signed)";
        }

        // The imported branch already required a private key, so this check matters mostly for the
        // explicitly configured file.
        if (!certificate.HasPrivateKey)
            throw new InvalidOperationException($"TLS certificate '{source}' has no private key.");

        var pin = ServerCertificatePin.Compute(certificate);
        // The first two branches never create the tls folder, yet the pin file is always written
        // into it.
        Directory.CreateDirectory(TlsDirectory);
        ProtectedFiles.WritePublicReadable(PinPath, pin + Environment.NewLine);

        // IsSelfSigned depends on the suffix that only the fallback branch appends to source.
        return new ServerTls(certificate, pin, source, PinPath, IsSelfSigned: source.EndsWith("(self-signed)", StringComparison.Ordinal), warning);
    }

    /// <summary>
    /// Full paths are compared case-insensitively, so a relative form or different casing of the
    /// imported location still counts as imported.
    /// </summary>
    private static bool IsImported(string path)
        => string.Equals(Path.GetFullPath(path), Path.GetFullPath(VelriNor.Server.Infrastructure.ServerSettings.ServerCertificateStore.ImportedPath), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Loads a certificate the server imported. An unusable one (no private key, expired or unreadable) is not served and is left on disk;
    /// the reason is returned in <paramref name="problem"/>.
    /// </summary>
    private static bool TryLoadImported(string path, out X509Certificate2 certificate, out string problem)
    {
        certificate = null!;
        problem = string.Empty;

        try
        {
            // Imported files are read with no password.
            var loaded = X509CertificateLoader.LoadPkcs12FromFile(path, null);

            // A certificate whose NotAfter equals the current instant already counts as expired.
            if (!loaded.HasPrivateKey || loaded.NotAfter.ToUniversalTime() <= DateTime.UtcNow)
            {
                problem = loaded.HasPrivateKey ? $"expired {loaded.NotAfter:yyyy-MM-dd}" : "no private key";
                // The rejected certificate is disposed here because the caller only gets null.
                loaded.Dispose();

                return false;
            }

            certificate = loaded;

            return true;
        }
        catch (Exception exception) when (exception is CryptographicException or IOException or UnauthorizedAccessException)
        {
            problem = exception.Message;

            return false;
        }
    }

    private static byte[] CreateSelfSignedPfx()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=VelriNor Server", key, HashAlgorithmName.SHA256);

        var sanBuilder = new SubjectAlternativeNameBuilder();
        sanBuilder.AddDnsName(Environment.MachineName);
        sanBuilder.AddDnsName("localhost");
        sanBuilder.AddIpAddress(IPAddress.Loopback);
        sanBuilder.AddIpAddress(IPAddress.IPv6Loopback);
        // The SAN list is fixed when the PFX is generated, so IPv4 addresses gained later are not
        // covered until the file is absent and gets regenerated.
        foreach (var address in LocalUnicastIPv4Addresses()) sanBuilder.AddIpAddress(address);

        request.CertificateExtensions.Add(sanBuilder.Build());
        // Marks the certificate as not a CA, with no path-length limit, as a critical extension.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, critical: true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, critical: true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], critical: false));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

        var now = DateTimeOffset.UtcNow;
        // Validity starts one day before generation and ends ten years after it.
        using var certificate = request.CreateSelfSigned(now.AddDays(-1), now.AddYears(10));

        // Exported with no password, which matches the null password used when it is reloaded.
        return certificate.Export(X509ContentType.Pfx);
    }

    /// <summary>
    /// Unique, non-loopback IPv4 addresses of this machine, added as SANs so a non-pinning TLS client (a browser) can validate the hostname.
    /// </summary>
    private static IEnumerable<IPAddress> LocalUnicastIPv4Addresses() => NetworkInterface.GetAllNetworkInterfaces()
        .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
        .Select(unicast => unicast.Address)
        .Where(address => address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address))
        .Distinct();
}
