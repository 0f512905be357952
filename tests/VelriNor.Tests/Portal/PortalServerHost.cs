using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Grpc.Net.Client;
using MediatR;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using VelriNor.Server.Application.Computers;
using VelriNor.Server.Application.Licensing;
using VelriNor.Server.Application.ServerSettings;
using VelriNor.Server.Grpc;
using VelriNor.Server.Infrastructure;
using NSubstitute;
using VelriNor.Console.Services;
using VelriNor.Server.Domain;
using VelriNor.Server.Infrastructure.Persistence;
using VelriNor.Shared.Security;
using VelriNor.Tests.Support;
using VelriNor.WebPortal;

namespace VelriNor.Tests.Portal;

/// <summary>
/// The server as Program.cs maps it — gRPC services, JWT bearer, the web portal — on a loopback HTTPS
/// port with a throw-away certificate and database, but without the licence interceptor: pages are
/// tried behind the gate. The portal's own channel trusts the certificate's pin, as the host's does.
/// </summary>
public sealed class PortalServerHost : IAsyncLifetime
{
    private readonly PostgresDatabase _database = new();
    private WebApplication _app = null!;

    public const string Hostname = "PORTAL-PC-1";
    public const string OperatorPassword = "Portal-Pages-Passw0rd!";
    public const string AgentToken = "portal-agent-token";

    private Task<(AuthTokens Tokens, string ComputerId)>? _operator;

    public Uri BaseAddress { get; private set; } = null!;
    public string Pin { get; private set; } = string.Empty;
    public IServiceProvider Services => _app.Services;

    public async Task InitializeAsync()
    {
        await _database.InitializeAsync();

        // The certificate is valid from a day before now to a day after, so a small clock
        // difference between client and server does not make it not-yet-valid.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        // Exporting to PFX and loading it back gives a certificate whose private key Kestrel can
        // use for TLS; on Windows the key of the one CreateSelfSigned returns is ephemeral and
        // cannot serve TLS there.
        var certificate = X509CertificateLoader.LoadPkcs12(
            request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1)).Export(X509ContentType.Pfx), null);
        // The pin comes from the very certificate Kestrel serves, so the portal's channel, the
        // console client and AgentChannel all accept this server.
        Pin = ServerCertificatePin.Compute(certificate);

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { EnvironmentName = "Testing" });
        builder.Configuration.AddConfiguration(_database.Configuration);
        builder.Logging.ClearProviders();
        // Port 0 lets the OS pick a free port; the real one is read back after StartAsync.
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0, listen =>
        {
            // gRPC needs HTTP/2 and the portal pages are fetched over HTTP/1.1, so one endpoint
            // offers both.
            listen.Protocols = HttpProtocols.Http1AndHttp2;
            listen.UseHttps(certificate);
        }));

        builder.Services.AddGrpc(options => options.Interceptors.Add<PasswordChangeRequiredInterceptor>());
        builder.Services.AddServerInfrastructure(builder.Configuration);
        builder.Services.AddMediatR(cfg =>
        {
            cfg.RegisterServicesFromAssemblyContaining<EnrollAgentCommand>();
            // The licence behaviour stays on MediatR commands even without the interceptor, which
            // is why the computer below is inserted directly rather than enrolled.
            cfg.AddOpenBehavior(typeof(LicensePipelineBehavior<,>));
        });
        builder.Services.AddSingleton(new ServerRuntimeInfo([5295], 5295, 5295, 8, null, false, "Testing", PostgresDatabase.TenantId));
        var jwt = builder.Configuration.GetSection("Jwt");
        builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(options =>
            options.TokenValidationParameters = new TokenValidationParameters
            {
                ValidIssuer = jwt["Issuer"],
                ValidAudience = jwt["Audience"],
                IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwt["SigningKey"]!)),
            });
        builder.Services.AddAuthorization();
        // This lambda runs when the portal options are first resolved, not here; BaseAddress is
        // still null now and only set after StartAsync, so the options must not be resolved before
        // that.
        builder.Services.AddWebPortal(options =>
        {
            options.ServerAddress = $"https://localhost:{BaseAddress.Port}";
            options.ServerCertificatePin = Pin;
        });

        _app = builder.Build();
        // Order matters: authentication before authorization, and antiforgery after both and
        // before the portal endpoints are mapped.
        _app.UseWebPortalSecurityHeaders();
        _app.UseAuthentication();
        _app.UseAuthorization();
        _app.UseAntiforgery();
        ConsoleServices.ConsoleServerHost.MapServices(_app);
        _app.MapWebPortal();
        await _app.StartAsync();

        var address = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        // The certificate names only localhost, so the loopback IP Kestrel reports is swapped for
        // that name.
        BaseAddress = new Uri(address.Replace("127.0.0.1", "localhost").Replace("[::1]", "localhost"));
    }

    /// <summary>
    /// Once per host: the seeded administrator signed in through the console client (the initial
    /// password replaced, as the server demands) and one enrolled computer.
    /// </summary>
    public Task<(AuthTokens Tokens, string ComputerId)> OperatorAsync() => _operator ??= PrepareOperatorAsync();

    /// <summary>
    /// Runs once per host, through the cached task: after the password change the seeded admin
    /// password no longer works, so a second run would fail to sign in.
    /// </summary>
    private async Task<(AuthTokens, string)> PrepareOperatorAsync()
    {
        var settings = Substitute.For<IConsoleSettingsStore>();
        settings.Load().Returns(new ConsoleSettings { ServerAddress = $"https://localhost:{BaseAddress.Port}", TrustedServerPins = [Pin] });
        var session = new SessionState();
        // The token manager needs the auth client, which needs the channel, which needs the token
        // manager; the factory breaks that cycle and is only called after auth is assigned.
        AuthClient? auth = null;
        var tokens = new AuthTokenManager(session, () => auth!);
        using var channel = new ServerChannelProvider(settings, session, tokens);
        auth = new AuthClient(channel, session);
        var login = await auth.LoginAsync(PostgresDatabase.AdminEmail, PostgresDatabase.AdminPassword);
        Assert.True(login.Success, login.ErrorMessage);
        await new UserClient(channel, session).ChangePasswordAsync(PostgresDatabase.AdminPassword, OperatorPassword);

        // The licence here refuses enrolment, so the computer is stored as an enrolled agent's row would be.
        var computer = new Computer
        {
            TenantId = PostgresDatabase.TenantId, Hostname = Hostname, AgentTokenHash = TokenHasher.Hash(AgentToken),
            OsName = "Windows", OsVersion = "11", IpAddress = "10.0.0.7",
        };
        computer.RecordHeartbeat("1.2.3", 12, 34);
        // The DbContext is scoped, so it is taken from a scope that is disposed once the row is
        // saved.
        await using (var scope = Services.CreateAsyncScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<VelriNorDbContext>();
            db.Computers.Add(computer);
            await db.SaveChangesAsync();
        }

        // A null display name becomes an empty string.
        return (new AuthTokens(session.AccessToken!, session.RefreshToken!, session.AccessTokenExpiresAt, session.DisplayName ?? ""), computer.Id.ToString());
    }

    /// <summary>A channel an agent would use: the server's certificate trusted by its pin.</summary>
    public GrpcChannel AgentChannel() => GrpcChannel.ForAddress(BaseAddress, new GrpcChannelOptions
    {
        HttpHandler = ServerCertificatePin.CreateHandler(() => [Pin], null),
    });

    public async Task DisposeAsync()
    {
        // The app is stopped before the database goes, so no request runs against a dropped
        // database.
        await _app.StopAsync();
        await _app.DisposeAsync();
        await _database.DisposeAsync();
    }

    /// <summary>A browser: its own cookies, no automatic redirects, the test certificate accepted.</summary>
    public Browser OpenBrowser() => new(BaseAddress);

    public sealed class Browser : IDisposable
    {
        private readonly HttpClient _http;

        /// <summary>
        /// Property initialisers run before the constructor body, so Cookies already exists when
        /// the handler is built.
        /// </summary>
        public Browser(Uri baseAddress) => _http = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            CookieContainer = Cookies,
            ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator,
        })
        { BaseAddress = baseAddress };

        public CookieContainer Cookies { get; } = new();

        public Task<HttpResponseMessage> GetAsync(string path) => _http.GetAsync(path);

        /// <summary>Posts a page's form the way the browser does: its antiforgery token and handler name included.</summary>
        public async Task<HttpResponseMessage> SubmitAsync(string page, string action, string handler, params (string Name, string Value)[] fields)
        {
            // Fetching the page first stores the antiforgery cookie that belongs with the token
            // read from the same response.
            var html = await (await _http.GetAsync(page)).Content.ReadAsStringAsync();
            // If the page has no token field, an empty token is posted.
            var token = Regex.Match(html, "name=\"__RequestVerificationToken\" value=\"([^\"]+)\"").Groups[1].Value;
            var form = new List<KeyValuePair<string, string>> { new("__RequestVerificationToken", token) };
            // An empty handler name sends no _handler field, leaving the page's default handler.
            if (handler.Length > 0)
                form.Add(new("_handler", handler));
            form.AddRange(fields.Select(f => new KeyValuePair<string, string>(f.Name, f.Value)));
            return await _http.PostAsync(action, new FormUrlEncodedContent(form));
        }

        public void Dispose() => _http.Dispose();
    }
}
