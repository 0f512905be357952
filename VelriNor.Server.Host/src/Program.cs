using System.Diagnostics;
using System.Security.Claims;
using System.Text;
using VelriNor.Server.Application.ServerSettings;
using VelriNor.Server.Grpc;
using VelriNor.Server.Host;
using VelriNor.Server.Infrastructure;
using VelriNor.Server.Infrastructure.ServerSettings;
using VelriNor.Server.Infrastructure.Persistence;
using VelriNor.Server.Scheduler;
using MediatR;
using Grpc.AspNetCore.Server;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Antiforgery;
using VelriNor.Server.Application.Computers;
using VelriNor.Server.Application.Licensing;
using VelriNor.Server.Application.Deployments;
using VelriNor.Server.Infrastructure.Computers;
using Microsoft.Extensions.Options;
using VelriNor.WebPortal;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.IdentityModel.Tokens;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = WindowsServiceHelpers.IsWindowsService()
        ? AppContext.BaseDirectory
        : null,
});

builder.Services.AddWindowsService(options => options.ServiceName = "VelriNorServer");

var serverPort = builder.Configuration.GetValue("Server:Port", ServerConfigKeys.DefaultServerPort);

// Fail fast with a readable message when the signing secret or the enrollment token is missing or weak.
// HS256 needs a >= 256-bit key, hence the explicit minimums here.
RequireConfigValue(builder.Configuration, "Jwt:SigningKey", minBytes: 32);
RequireConfigValue(builder.Configuration, "Enrollment:SharedToken", minBytes: 16);

// One HTTPS listener per configured port, all serving the same certificate.
var tls = ServerTlsCertificate.LoadOrCreate(builder.Configuration);
var listenPorts = ServerListenPorts.Resolve(builder.Configuration);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    foreach (var port in listenPorts)
    {
        kestrel.ListenAnyIP(port, listen =>
        {
            listen.Protocols = HttpProtocols.Http1AndHttp2;
            listen.UseHttps(tls.Certificate);
        });
    }
});

// gRPC is HTTP/2, which Kestrel negotiates through the listeners above. The interceptors gate
// service methods: a call is rejected once the install is expired, or once a password change is required.
builder.Services.AddGrpc(options =>
{
    options.Interceptors.Add<PasswordChangeRequiredInterceptor>();
    options.Interceptors.Add<LicenseEnforcementInterceptor>();
});
builder.Services.AddServerInfrastructure(builder.Configuration);

// Cookie lifetime for the embedded web portal session. Clamped to a sane range so a fat-fingered
// configuration value cannot create an effectively unbounded session.
var webSessionHours = Math.Clamp(builder.Configuration.GetValue("WebPortal:SessionHours", ServerConfigKeys.DefaultWebSessionHours), 1, 168);

// The settings page needs to know how it is being run without re-deriving it from services
// that are registered after this point.
var runningAsService = WindowsServiceHelpers.IsWindowsService();
builder.Services.AddSingleton(new ServerRuntimeInfo(
    listenPorts,
    listenPorts[0],
    builder.Configuration.GetValue<int?>("Server:WebPort") ?? listenPorts[0],
    webSessionHours,
    ServerCertificateStore.Describe(tls.Certificate, tls.IsSelfSigned ? "self-signed" : "imported"),
    runningAsService,
    builder.Environment.EnvironmentName,
    builder.Configuration.GetValue<Guid>("Enrollment:DefaultTenantId")));

builder.Services.PostConfigure<ServerSettingsOptions>(options =>
{
    if (string.IsNullOrWhiteSpace(builder.Configuration["ServerSettings:SettingsFilePath"]))
    {
        options.SettingsFilePath = Path.Combine(builder.Environment.ContentRootPath, "appsettings.Production.json");
    }

    options.SettingsFileLoaded = builder.Environment.IsProduction();
});
builder.Services.AddHostedService<ServerMaintenanceService>();

builder.Services.AddMediatR(cfg =>
{
    cfg.RegisterServicesFromAssemblyContaining<EnrollAgentCommand>();
    cfg.AddOpenBehavior(typeof(VelriNor.Server.Application.Licensing.LicensePipelineBehavior<,>));
});
builder.Services.AddHostedService<LicenseMonitorService>();
builder.Services.AddHostedService<OfflineDetectionService>();
builder.Services.AddHostedService<FleetTrendSamplerService>();
builder.Services.AddHostedService<ScheduledTaskRunner>();
builder.Services.AddHostedService<AlertRuleEngine>();

var jwtSection = builder.Configuration.GetSection("Jwt");
var jwtOptions = new VelriNor.Server.Infrastructure.Auth.JwtOptions { SigningKey = jwtSection["SigningKey"]! };
jwtSection.Bind(jwtOptions);

builder.Services
    .AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer(options =>
    {
        options.TokenValidationParameters = new TokenValidationParameters
        {
            ValidateIssuer = true,
            ValidateAudience = true,
            ValidateLifetime = true,
            ValidateIssuerSigningKey = true,
            ValidIssuer = jwtOptions.Issuer,
            ValidAudience = jwtOptions.Audience,
            IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwtOptions.SigningKey)),
        };
    });

builder.Services.AddAuthorization();

// Data protection keys are written under the protected server data directory, and DPAPI-protected
// (machine-wide) on Windows.
var dataProtectionKeyDirectory = Path.Combine(VelriNor.Server.Infrastructure.Security.ProtectedFiles.ServerDataDirectory, "keys");
VelriNor.Server.Infrastructure.Security.ProtectedFiles.EnsureProtectedDirectory(dataProtectionKeyDirectory);
var protectionBuilder = builder.Services.AddDataProtection()
    .SetApplicationName("VelriNor.Server")
    .PersistKeysToFileSystem(new DirectoryInfo(dataProtectionKeyDirectory));
if (OperatingSystem.IsWindows())
{
    protectionBuilder.ProtectKeysWithDpapi(protectToLocalMachine: true);
}

// The embedded web portal drives the live API in-process.
builder.Services.AddWebPortal(options =>
{
    options.ServerAddress = $"https://localhost:{serverPort}";
    options.SessionLifetime = TimeSpan.FromHours(webSessionHours);
    options.ServerCertificatePin = tls.Pin;
});

var app = builder.Build();

app.Logger.LogInformation(
    "HTTPS on port(s) {Ports} with certificate {Source}. Server certificate pin: {Pin} (also in {PinPath}).",
    string.Join(", ", listenPorts), tls.Source, tls.Pin, tls.PinPath);
if (tls.Warning is not null)
{
    app.Logger.LogError("{Warning}", tls.Warning);
}

app.UseWebPortalSecurityHeaders();
app.UseAuthentication();
app.UseAuthorization();
app.UseAntiforgery();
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
app.MapStaticAssets();
app.MapWebPortal();

app.MapGet("/agent-updates/version", async (
    HttpRequest http,
    IMediator mediator,
    IOptions<AgentUpdateOptions> updateOptions) =>
{
    if (!await RequestIsFromKnownAgent(http, mediator))
    {
        return Results.Unauthorized();
    }

    var buildPath = Path.Combine(updateOptions.Value.BuildsDirectory, "VelriNor.Agent.Service.exe");
    var signaturePath = buildPath + ".sig";
    if (!File.Exists(buildPath) || !File.Exists(signaturePath))
    {
        return Results.NotFound();
    }

    var version = FileVersionInfo.GetVersionInfo(buildPath).FileVersion ?? "0.0.0.0";
    var sha256 = await AgentBuildHash.GetAsync(buildPath);
    var signature = (await File.ReadAllTextAsync(signaturePath)).Trim();
    return Results.Ok(new
    {
        version,
        sha256,
        signature
    });
});

app.MapGet("/agent-updates/binary", async (
    HttpRequest http,
    IMediator mediator,
    IOptions<AgentUpdateOptions> updateOptions) =>
{
    if (!await RequestIsFromKnownAgent(http, mediator))
    {
        return Results.Unauthorized();
    }

    var buildPath = Path.Combine(updateOptions.Value.BuildsDirectory, "VelriNor.Agent.Service.exe");
    return File.Exists(buildPath)
        ? Results.File(buildPath, "application/octet-stream", "VelriNor.Agent.Service.exe")
        : Results.NotFound();
});

// Installer for admins to run on a new machine. Permission-gated rather than agent-token-gated:
// a brand-new PC has no token yet. It is also license-gated, so an expired install cannot hand
// new ones out; the gate is checked here by hand because a minimal-API endpoint is outside the
// gRPC interceptors' reach.
app.MapGet("/agent-setup", async (HttpContext http, IOptions<AgentUpdateOptions> updateOptions) =>
{
    var mayDownload = http.User.HasClaim("permission", "computers.view")
                      && !PasswordChangeRequiredInterceptor.IsPasswordChangeRequired(http.User);
    if (mayDownload)
    {
        var licenseState = http.RequestServices.GetRequiredService<ILicenseState>();
        mayDownload = !(await licenseState.GetAsync(http.RequestAborted)).IsExpired;
    }

    if (!mayDownload)
    {
        return Results.Forbid();
    }

    var installerPath = Path.Combine(updateOptions.Value.BuildsDirectory, "VelriNor-Agent-Setup.exe");
    return File.Exists(installerPath)
        ? Results.File(installerPath, "application/octet-stream", "VelriNor-Agent-Setup.exe", enableRangeProcessing: true)
        : Results.NotFound();
}).RequireAuthorization();

app.MapGet("/packages/{packageId:guid}", async (
    Guid packageId,
    HttpRequest http,
    IMediator mediator) =>
{
    if (!await RequestIsFromKnownAgent(http, mediator))
    {
        return Results.Unauthorized();
    }

    // Gated by expiry only: an expired install serves no packages at all.
    var licenseState = http.HttpContext.RequestServices.GetRequiredService<ILicenseState>();
    if ((await licenseState.GetAsync(http.HttpContext.RequestAborted)).IsExpired)
    {
        return Results.StatusCode(StatusCodes.Status403Forbidden);
    }

    // The agent identifies itself with the same headers it uses for every request.
    var computerId = Guid.Parse(ReadRequestValue(http, "x-computer-id", "computer-id"));
    var package = await mediator.Send(new GetPackageDownloadQuery(packageId, computerId));
    return package is not null && File.Exists(package.FilePath)
        ? Results.File(package.FilePath, "application/octet-stream", package.FileName, enableRangeProcessing: true)
        : Results.NotFound();
});

using (var scope = app.Services.CreateScope())
{
    var settings = scope.ServiceProvider.GetRequiredService<IOptions<ServerSettingsOptions>>().Value;
    var serverConnection = app.Configuration.GetConnectionString("VelriNor") ?? string.Empty;
    await PendingRestore.ApplyIfPresentAsync(settings, serverConnection, app.Logger);

    var db = scope.ServiceProvider.GetRequiredService<VelriNorDbContext>();
    await db.Database.MigrateAsync();
    var enrollment = scope.ServiceProvider.GetRequiredService<IOptions<EnrollmentOptions>>();
    var hasher = scope.ServiceProvider.GetRequiredService<VelriNor.Shared.Security.IPasswordHasher>();
    var seedLogger = scope.ServiceProvider.GetRequiredService<ILoggerFactory>().CreateLogger("DbSeeder");
    await DbSeeder.SeedAsync(db, enrollment, hasher, app.Configuration, seedLogger);

    // Read the license before serving traffic so its state is surfaced up front
    // rather than on the first request.
    var license = await app.Services.GetRequiredService<ILicenseState>().RefreshAsync();
    app.Logger.LogInformation(
        "License: {Tier} {Type}, {Status} ({Message}) Installation id {InstallationId}.",
        license.Tier,
        license.Type,
        license.StatusCode,
        license.Message,
        license.InstallationId);

    var serverSettings = scope.ServiceProvider.GetRequiredService<IServerSettingsStore>();
    if ((await serverSettings.GetAsync()).PendingCertificatePin == tls.Pin)
    {
        await serverSettings.UpdateAsync(row => row.PendingCertificatePin = null);
    }
}

app.Run();

static void RequireConfigValue(IConfiguration configuration, string key, int minBytes)
{
    var value = configuration[key];
    if (string.IsNullOrWhiteSpace(value) || Encoding.UTF8.GetByteCount(value) < minBytes)
    {
        throw new InvalidOperationException(
            $"Configuration value '{key}' is missing or shorter than {minBytes} bytes. Set it in " +
            $"appsettings.Production.json or the environment variable '{key.Replace(":", "__")}' before starting the Server.");
    }
}

// True only when the request carries a valid computer id and that computer's agent token.
// Used to gate the agent update and package download endpoints.
static async Task<bool> RequestIsFromKnownAgent(HttpRequest http, IMediator mediator)
{
    var rawComputerId = ReadRequestValue(http, "x-computer-id", "computer-id");
    var token = ReadRequestValue(http, "x-agent-token", "agent-token");

    return Guid.TryParse(rawComputerId, out var computerId)
           && !string.IsNullOrEmpty(token)
           && await mediator.Send(new ValidateAgentTokenQuery(computerId, token));
}

static string ReadRequestValue(HttpRequest http, params string[] names)
{
    return names
        .Select(name => http.Headers[name].ToString())
        .FirstOrDefault(value => !string.IsNullOrEmpty(value)) ?? string.Empty;
}
