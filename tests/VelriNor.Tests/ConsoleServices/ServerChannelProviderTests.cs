using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using VelriNor.Console.Services;
using VelriNor.Shared.Security;

namespace VelriNor.Tests.ConsoleServices;

/// <summary>Sign-in through <see cref="AuthClient"/> over <see cref="ServerChannelProvider"/> against a TLS
/// endpoint on 127.0.0.1 with a self-signed certificate. The endpoint speaks no gRPC, so these cover the
/// certificate trust only.</summary>
public sealed class ServerChannelProviderTests : IAsyncLifetime
{
    private sealed class Settings(ConsoleSettings settings) : IConsoleSettingsStore
    {
        public ConsoleSettings Load() => settings;
        public void Save(ConsoleSettings value) { }
    }

    private readonly X509Certificate2 _certificate = SelfSigned();
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();
    private Task _accepting = Task.CompletedTask;

    private static X509Certificate2 SelfSigned()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
    }

    public Task InitializeAsync()
    {
        _listener.Start();
        _accepting = AcceptAsync();
        return Task.CompletedTask;
    }

    // Completes each TLS handshake the client allows, then hangs up.
    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (OperationCanceledException) { return; }

            using (client)
            await using (var tls = new SslStream(client.GetStream()))
            {
                try
                {
                    await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                    {
                        ServerCertificate = _certificate,
                        ApplicationProtocols = [SslApplicationProtocol.Http2],
                    }, _stop.Token);
                }
                catch (Exception) { /* refused by the client */ }
            }
        }
    }

    public async Task DisposeAsync()
    {
        await _stop.CancelAsync();
        _listener.Stop();
        await _accepting;
        _certificate.Dispose();
    }

    private AuthClient SignIn(params string[] trustedPins)
    {
        var settings = new ConsoleSettings
        {
            ServerAddress = $"https://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}",
            TrustedServerPins = [.. trustedPins],
        };
        var session = new SessionState();
        AuthClient? auth = null;
        var tokens = new AuthTokenManager(session, () => auth!);
        auth = new AuthClient(new ServerChannelProvider(new Settings(settings), session, tokens), session);
        return auth;
    }

    [Fact]
    public async Task An_untrusted_certificate_is_refused_and_its_pin_offered_for_trust()
    {
        var outcome = await SignIn().LoginAsync("admin@example.test", "secret");

        Assert.False(outcome.Success);
        Assert.Equal(ServerCertificatePin.Compute(_certificate), outcome.UntrustedServerPin);
    }

    [Fact]
    public async Task A_pinned_certificate_is_accepted_so_no_pin_is_offered()
    {
        var outcome = await SignIn(ServerCertificatePin.Compute(_certificate)).LoginAsync("admin@example.test", "secret");

        // The handshake passes; the endpoint then hangs up, which reads as an unreachable server.
        Assert.False(outcome.Success);
        Assert.Null(outcome.UntrustedServerPin);
        Assert.StartsWith("Could not reach server", outcome.ErrorMessage);
    }
}
