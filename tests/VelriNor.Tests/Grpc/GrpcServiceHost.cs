using Grpc.Core;
using MediatR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using VelriNor.Server.Application.Auth;
using VelriNor.Server.Application.Computers;
using VelriNor.Server.Application.Licensing;
using VelriNor.Server.Application.ServerSettings;
using VelriNor.Server.Grpc;
using VelriNor.Server.Infrastructure;
using VelriNor.Shared.Contracts.Grpc;
using VelriNor.Tests.Support;

namespace VelriNor.Tests.Grpc;

/// <summary>
/// The server's registrations (infrastructure, MediatR with the licence pipeline behaviour) over a throw-away
/// PostgreSQL database, without the gRPC interceptors: the services are reached behind the gate, each
/// built per call from a scope as the gRPC host builds them.
/// </summary>
public sealed class GrpcServiceHost : IAsyncLifetime
{
    public const string AdminEmail = "admin@grpc.test";
    public const string AdminPassword = "Grpc-Test-Passw0rd!";
    public const string EnrollmentToken = "grpc-test-enrollment-token-0123456789";

    private readonly string _dataDir = Path.Combine(Path.GetTempPath(), "velrinor-grpc-" + Guid.NewGuid().ToString("N"));
    private PostgresDatabase _database = null!;

    public ServiceProvider Services { get; private set; } = null!;
    public Guid TenantId { get; } = Guid.NewGuid();
    public Guid AdminId { get; private set; }

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(_dataDir);
        _database = await PostgresDatabase.CreateAsync();
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:VelriNor"] = _database.ConnectionString,
            ["Jwt:Issuer"] = "velrinor-tests",
            ["Jwt:Audience"] = "velrinor-tests",
            ["Jwt:SigningKey"] = "grpc-tests-signing-key-0123456789abcdef0123456789",
            ["Enrollment:SharedToken"] = EnrollmentToken,
            ["Enrollment:DefaultTenantId"] = TenantId.ToString(),
            ["Seed:AdminEmail"] = AdminEmail,
            ["Seed:AdminPassword"] = AdminPassword,
            ["Licensing:OnlineCheckUrl"] = "http://127.0.0.1:9/",
            ["Packages:RootDirectory"] = Path.Combine(_dataDir, "packages"),
            ["ServerSettings:SettingsFilePath"] = Path.Combine(_dataDir, "appsettings.Production.json"),
            ["ServerSettings:AgentKitDirectory"] = Path.Combine(_dataDir, "agent-kit"),
        }).Build();

        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IConfiguration>(configuration);
        services.AddServerInfrastructure(configuration);
        services.AddMediatR(cfg =>
        {
            cfg.RegisterServicesFromAssemblyContaining<EnrollAgentCommand>();
            cfg.AddOpenBehavior(typeof(LicensePipelineBehavior<,>));
        });
        services.AddSingleton(new ServerRuntimeInfo([5295], 5295, 5295, 8, null, false, "Testing", TenantId));
        Services = services.BuildServiceProvider();

        await _database.PrepareAsync(Services);
        var login = await Call<AuthServiceImpl, LoginResponse>(s => s.Login(
            new LoginRequest { Email = AdminEmail, Password = AdminPassword }, Anonymous("/velrinor.v1.AuthService/Login")));
        AdminId = Guid.Parse(new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler().ReadJwtToken(login.AccessToken).Subject);
    }

    public async Task DisposeAsync()
    {
        await Services.DisposeAsync();
        await _database.DisposeAsync();
        try { Directory.Delete(_dataDir, recursive: true); } catch (IOException) { }
    }

    /// <summary>Builds the service in a fresh scope and runs one call on it.</summary>
    public async Task<TResult> Call<TService, TResult>(Func<TService, Task<TResult>> call) where TService : class
    {
        await using var scope = Services.CreateAsyncScope();
        return await call(ActivatorUtilities.CreateInstance<TService>(scope.ServiceProvider));
    }

    public async Task Run<TService>(Func<TService, Task> call) where TService : class
    {
        await using var scope = Services.CreateAsyncScope();
        await call(ActivatorUtilities.CreateInstance<TService>(scope.ServiceProvider));
    }

    public static TestCallContext Anonymous(string method, params (string, string)[] headers)
        => new(method, null, default, headers);

    /// <summary>The seeded administrator, holding every permission.</summary>
    public TestCallContext Admin(string method, CancellationToken ct = default, params (string, string)[] headers)
        => new(method, TestCallContext.Operator(TenantId, AdminId, [.. PermissionCodes.All]), ct, headers);

    public async Task<(string ComputerId, string AgentToken)> EnrollAsync(string hostname)
    {
        var enrolled = await Call<AgentRegistryServiceImpl, EnrollResponse>(s => s.Enroll(new EnrollRequest
        {
            Hostname = hostname, OsName = "Linux", OsVersion = "6.1", EnrollmentToken = EnrollmentToken
        }, Anonymous("/velrinor.v1.AgentRegistryService/Enroll")));
        return (enrolled.ComputerId, enrolled.AgentToken);
    }
}
