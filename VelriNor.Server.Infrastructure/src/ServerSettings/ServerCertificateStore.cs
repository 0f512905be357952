using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using VelriNor.Server.Application.ServerSettings;
using VelriNor.Server.Infrastructure.Security;
using VelriNor.Shared.Security;

namespace VelriNor.Server.Infrastructure.ServerSettings;

/// <summary>
/// The imported TLS certificate: staged as a protected PFX in the server's data directory and
/// displayed by fingerprint so an operator can pin it.
/// </summary>
public sealed class ServerCertificateStore : IServerCertificateStore
{
    /// <summary>
    /// Largest PFX accepted: 256 KiB is a few certificates' worth, far beyond any real chain.
    /// Checked before parsing so a hostile upload can't make the loader work.
    /// </summary>
    public const int MaxPfxBytes = 256 * 1024;

    public static string TlsDirectory { get; } =
        Path.Combine(ProtectedFiles.ServerDataDirectory, "tls");

    public static string ImportedPath { get; } = Path.Combine(TlsDirectory, "server-imported.pfx");

    const string ServerAuthOid = "1.3.6.1.5.5.7.3.1";

    readonly string _path;

    public ServerCertificateStore() : this(ImportedPath) { }

    public ServerCertificateStore(string path) => _path = path;

    public (CertificateDetails Details, string StagedPath) Stage(byte[] pfx, string? password, DateTimeOffset now)
    {
        if (pfx.Length > MaxPfxBytes)
            throw new ServerSettingsValidationException("That file is too large to be a server certificate (PFX).");

        X509Certificate2Collection collection;
        try
        {
            // Exportable: the collection is exported again below to be staged.
            collection = X509CertificateLoader.LoadPkcs12Collection(pfx, password,
                X509KeyStorageFlags.Exportable, loaderLimits: null);
        }
        catch (CryptographicException)
        {
            throw new ServerSettingsValidationException("Wrong password, or not a PFX (.pfx/.p12) file.");
        }

        try
        {
            var certificate = collection.FirstOrDefault(c => c.HasPrivateKey);
            if (certificate == null)
                throw new ServerSettingsValidationException(
                    "The PFX has no private key: export it again with the private key.");

            Validate(certificate, now);

            var bytes = collection.Export(X509ContentType.Pfx)
                        ?? throw new ServerSettingsValidationException(
                            "The certificate's private key can't be exported from that PFX.");
            ProtectedFiles.EnsureProtectedDirectory(Path.GetDirectoryName(_path));
            var temp = _path + ".tmp";
            ProtectedFiles.WriteProtected(temp, bytes);
            File.Move(temp, _path, overwrite: true);
            return (Describe(certificate, source: "imported"), _path);
        }
        catch (CryptographicException e)
        {
            throw new ServerSettingsValidationException("The certificate can't be used: " + e.Message);
        }
        finally
        {
            foreach (var certificate in collection)
                certificate.Dispose();
        }
    }

    public CertificateDetails? DescribeStaged(string? configuredPath)
    {
        var path = string.IsNullOrWhiteSpace(configuredPath) ? _path : configuredPath;
        if (!File.Exists(path)) return null;
        try
        {
            using var certificate = X509CertificateLoader.LoadPkcs12FromFile(path, password: null);
            return Describe(certificate, source: "imported");
        }
        catch (CryptographicException)
        {
            // An unreadable staged file is reported as absent rather than failing the settings page.
            return null;
        }
    }

    /// <summary>
    /// The certificate must do what TLS clients will ask of it: be valid now, carry
    /// Server Authentication (only when the EKU extension is present — the common .pfx profile —
    /// and is the whole point when it IS present), and sign with a usable key.
    /// </summary>
    public static void Validate(X509Certificate2 certificate, DateTimeOffset now)
    {
        if (certificate.NotAfter.ToUniversalTime() <= now.UtcDateTime)
            throw new ServerSettingsValidationException(
                $"The certificate expired on {certificate.NotAfter:yyyy-MM-dd}.");
        if (certificate.NotBefore.ToUniversalTime() > now.UtcDateTime)
            throw new ServerSettingsValidationException(
                $"The certificate isn't valid before {certificate.NotBefore:yyyy-MM-dd}.");

        var eku = certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault();
        if (eku != null && !eku.EnhancedKeyUsages.Cast<Oid>().Any(o => o.Value == ServerAuthOid))
            throw new ServerSettingsValidationException(
                "The certificate isn't meant for TLS servers (no Server Authentication usage).");

        using var rsa = certificate.GetRSAPrivateKey();
        using var ecdsa = certificate.GetECDsaPrivateKey();
        if (rsa == null && ecdsa == null)
            throw new ServerSettingsValidationException("Only RSA or ECDSA certificates are supported.");
        if (rsa is { KeySize: < 2048 })
            throw new ServerSettingsValidationException("RSA keys must be at least 2048 bits.");
    }

    public static CertificateDetails Describe(X509Certificate2 certificate, string source) =>
        new(Subject: certificate.Subject,
            Pin: ServerCertificatePin.Compute(certificate),
            Thumbprint: certificate.Thumbprint,
            NotAfter: new DateTimeOffset(certificate.NotAfter.ToUniversalTime(), TimeSpan.Zero),
            Source: source);
}
