using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using MediatR;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using VelriNor.Console.Services;
using Microsoft.AspNetCore.Http;
using VelriNor.Server.Application.Computers;
using VelriNor.Server.Application.Deployments;
using VelriNor.Server.Application.ServerSettings;
using VelriNor.Server.Grpc;
using VelriNor.Server.Infrastructure;
using VelriNor.Shared.Security;
using VelriNor.Tests.Support;

namespace VelriNor.Tests.ConsoleServices;

/// <summary>The one <see cref="ConsoleServerHost"/> the console's server tests share.</summary>
[CollectionDefinition(Name)]
public sealed class ConsoleServerCollection : ICollectionFixture<ConsoleServerHost>
{
    public const string Name = "Console server";
}

/// <summary>
/// The server's gRPC services on an HTTPS port of 127.0.0.1 with a self-signed certificate, over a throw-away
/// database: registered and mapped as the host's Program.cs does, but without the licence interceptor and the MediatR
/// licence behaviour (this install's licence fails verification, so the gate would refuse every gated call).
/// Bearer tokens are checked against Program.cs's JWT parameters.
/// </summary>
public sealed class ConsoleServerHost : IAsyncLifetime
{
    public PostgresDatabase Database { get; } = PostgresDatabase.Create();
    public X509Certificate2 Certificate { get; } = SelfSigned();
    public string Address { get; private set; } = string.Empty;
    private WebApplication _app = null!;

    /// <summary>The server's services, for state only its own singletons hold (e.g. the fleet trend).</summary>
    public IServiceProvider Services => _app.Services;

    private static X509Certificate2 SelfSigned()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
    }

    public async Task InitializeAsync()
    {
        await Database.InitializeAsync();

        var builder = WebApplication.CreateBuilder();
        builder.Configuration.AddConfiguration(Database.Configuration);
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0, listen =>
        {
            listen.Protocols = HttpProtocols.Http1AndHttp2;
            listen.UseHttps(Certificate);
        }));
        builder.Services.AddGrpc(options => options.Interceptors.Add<PasswordChangeRequiredInterceptor>());
        builder.Services.AddServerInfrastructure(builder.Configuration);
        builder.Services.AddSingleton(new ServerRuntimeInfo([5295], 5295, 5295, 8, null, false, "Testing", PostgresDatabase.TenantId));
        builder.Services.AddMediatR(cfg => cfg.RegisterServicesFromAssemblyContaining<EnrollAgentCommand>());
        builder.Services.AddAuthentication("Bearer").AddScheme<AuthenticationSchemeOptions, BearerScheme>("Bearer", null);
        builder.Services.AddAuthorization();

        _app = builder.Build();
        _app.UseAuthentication();
        _app.UseAuthorization();
        MapServices(_app);
        _app.MapGet("/packages/{packageId:guid}", DownloadPackageAsync);
        await _app.StartAsync();
        Address = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.Single();

        // The seeded administrator must replace the first password before anything else.
        var first = Connect();
        var outcome = await first.Auth.LoginAsync(PostgresDatabase.AdminEmail, PostgresDatabase.AdminPassword);
        Assert.True(outcome is { Success: true, MustChangePassword: true }, outcome.ErrorMessage);
        await new UserClient(first.Channel, first.Session).ChangePasswordAsync(PostgresDatabase.AdminPassword, Password);
    }

    /// <summary>The gRPC services as the host's Program.cs maps them (this host and the portal test host).</summary>
    internal static void MapServices(WebApplication app)
    {
        app.MapGrpcService<AgentRegistryServiceImpl>();
        app.MapGrpcService<AuthServiceImpl>();
        app.MapGrpcService<ComputerDirectoryServiceImpl>();
        app.MapGrpcService<DashboardServiceImpl>();
        app.MapGrpcService<SessionBrokerServiceImpl>();
        app.MapGrpcService<ThumbnailServiceImpl>();
        app.MapGrpcService<FileTransferServiceImpl>();
        app.MapGrpcService<TerminalServiceImpl>();
        app.MapGrpcService<VoiceCallServiceImpl>();
        app.MapGrpcService<DeploymentServiceImpl>();
        app.MapGrpcService<AlertServiceImpl>();
        app.MapGrpcService<LicenseServiceImpl>();
        app.MapGrpcService<UserServiceImpl>();
        app.MapGrpcService<AgentCommandServiceImpl>();
        app.MapGrpcService<ChatServiceImpl>();
        app.MapGrpcService<ServerSettingsServiceImpl>();
    }

    /// <summary>
    /// GET /packages/{id} as the host's Program.cs maps it (whose code, in its top-level statements, can't be called from
    /// here), less its licence check: 401 unless a known agent asks, 404 unless its deployment of the package is under way.
    /// </summary>
    private static async Task<IResult> DownloadPackageAsync(Guid packageId, HttpRequest http, IMediator mediator)
    {
        string Read(string name) => new[] { "x-" + name, name }.Select(n => http.Headers[n].ToString()).FirstOrDefault(v => v != "") ?? "";
        var token = Read("agent-token");
        if (!Guid.TryParse(Read("computer-id"), out var computerId) || token == "" || !await mediator.Send(new ValidateAgentTokenQuery(computerId, token)))
            return Results.Unauthorized();
        var package = await mediator.Send(new GetPackageDownloadQuery(packageId, computerId));
        return package is not null && File.Exists(package.FilePath)
            ? Results.File(package.FilePath, "application/octet-stream", package.FileName, enableRangeProcessing: true)
            : Results.NotFound();
    }

    /// <summary>The administrator's password once the first one is replaced.</summary>
    public const string Password = "Console-Tests-Passw0rd!";

    public async Task DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
        await Database.DisposeAsync();
        Certificate.Dispose();
    }

    private sealed class Settings(ConsoleSettings settings) : IConsoleSettingsStore
    {
        public ConsoleSettings Load() => settings;
        public void Save(ConsoleSettings value) { }
    }

    public string Pin => ServerCertificatePin.Compute(Certificate);

    /// <summary>A console as its composition root wires it, pointed at this server (trusting its pin unless told).</summary>
    public Operator Connect(bool trustPin = true)
    {
        var settings = new ConsoleSettings { ServerAddress = Address, TrustedServerPins = trustPin ? [Pin] : [] };
        var session = new SessionState();
        AuthClient? auth = null;
        var tokens = new AuthTokenManager(session, () => auth!);
        var channel = new ServerChannelProvider(new Settings(settings), session, tokens);
        auth = new AuthClient(channel, session);
        return new Operator(session, tokens, channel, auth);
    }

    public sealed record Operator(SessionState Session, AuthTokenManager Tokens, ServerChannelProvider Channel, AuthClient Auth)
    {
        public async Task<Operator> SignedInAsync()
        {
            var outcome = await Auth.LoginAsync(PostgresDatabase.AdminEmail, Password);
            Assert.True(outcome.Success, outcome.ErrorMessage);
            return this;
        }
    }

    /// <summary>Checks the bearer token with the JWT parameters of the host's Program.cs.</summary>
    private sealed class BearerScheme(
        IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, IConfiguration configuration)
        : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
    {
        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            var header = Request.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ", StringComparison.Ordinal))
                return Task.FromResult(AuthenticateResult.NoResult());
            try
            {
                var jwt = configuration.GetSection("Jwt");
                var principal = new JwtSecurityTokenHandler().ValidateToken(header["Bearer ".Length..], new TokenValidationParameters
                {
                    ValidateIssuer = true,
                    ValidateAudience = true,
                    ValidateLifetime = true,
                    ValidateIssuerSigningKey = true,
                    ValidIssuer = jwt["Issuer"],
                    ValidAudience = jwt["Audience"],
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwt["SigningKey"]!)),
                }, out _);
                return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(principal, Scheme.Name)));
            }
            catch (Exception ex)
            {
                return Task.FromResult(AuthenticateResult.Fail(ex));
            }
        }
    }
}
