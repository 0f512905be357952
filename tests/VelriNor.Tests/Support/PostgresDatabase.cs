using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Npgsql;
using VelriNor.Server.Application.Computers;
using VelriNor.Server.Application.Licensing;
using VelriNor.Server.Infrastructure;
using VelriNor.Server.Infrastructure.Computers;
using VelriNor.Server.Infrastructure.Persistence;
using VelriNor.Shared.Security;

namespace VelriNor.Tests.Support;

/// <summary>
/// A throw-away PostgreSQL database for one test class: created under a unique name, migrated and
/// seeded as the server's start does (MigrateAsync, then DbSeeder), with a service provider built from
/// the host's own registrations (AddServerInfrastructure and MediatR with the licence pipeline, as
/// the host's Program.cs does). Dropped on dispose.
/// The server is VELRINOR_TEST_CONNECTION, else Host=localhost;Port=5432;Username=velrinor;Password=velrinor.
/// Use as IClassFixture&lt;PostgresDatabase&gt;, or derive to add registrations / settings.
/// Gated requests are called behind the licence gate with <see cref="Handle{TRequest,TResponse}"/>.
/// </summary>
public class PostgresDatabase : IAsyncLifetime
{
    public static readonly Guid TenantId = Guid.Parse("11111111-1111-1111-1111-111111111111");
    public const string AdminEmail = "admin@portal.example";
    public const string AdminPassword = "first-admin-password";
    public const string EnrollmentToken = "test-enrollment-token-0123456789";
    public const string SigningKey = "test-signing-key-of-at-least-32-bytes-0123456789";

    private readonly Action<IServiceCollection>? _configure;
    private readonly NpgsqlConnectionStringBuilder _server;

    public PostgresDatabase() : this(null, null) { }

    /// <summary>Outside a class fixture (xunit wants one public constructor there); call InitializeAsync, then DisposeAsync.</summary>
    public static PostgresDatabase Create(IDictionary<string, string?>? settings = null, Action<IServiceCollection>? configure = null)
        => new(settings, configure);

    protected PostgresDatabase(IDictionary<string, string?>? settings, Action<IServiceCollection>? configure)
    {
        _configure = configure;
        _server = new NpgsqlConnectionStringBuilder(
            Environment.GetEnvironmentVariable("VELRINOR_TEST_CONNECTION")
            ?? "Host=localhost;Port=5432;Username=velrinor;Password=velrinor");
        DatabaseName = "velrinor_test_" + Guid.NewGuid().ToString("N")[..16];
        ConnectionString = new NpgsqlConnectionStringBuilder(_server.ConnectionString) { Database = DatabaseName }.ConnectionString;
        DataDirectory = Path.Combine(Path.GetTempPath(), DatabaseName);

        var values = new Dictionary<string, string?>
        {
            ["ConnectionStrings:VelriNor"] = ConnectionString,
            ["Jwt:SigningKey"] = SigningKey,
            ["Jwt:Issuer"] = "VelriNor.Server",
            ["Jwt:Audience"] = "VelriNor.Console",
            ["Enrollment:SharedToken"] = EnrollmentToken,
            ["Enrollment:DefaultTenantId"] = TenantId.ToString(),
            ["Seed:AdminEmail"] = AdminEmail,
            ["Seed:AdminPassword"] = AdminPassword,
            // No licence service: nothing leaves this machine.
            ["Licensing:OnlineCheckUrl"] = "",
            ["ServerSettings:BackupsDirectory"] = Path.Combine(DataDirectory, "backups"),
            ["ServerSettings:SettingsFilePath"] = Path.Combine(DataDirectory, "appsettings.Production.json"),
            ["Packages:RootDirectory"] = Path.Combine(DataDirectory, "packages"),
            ["AgentUpdate:BuildsDirectory"] = Path.Combine(DataDirectory, "agent-builds"),
        };
        foreach (var (key, value) in settings ?? new Dictionary<string, string?>())
            values[key] = value;
        Configuration = new ConfigurationBuilder().AddInMemoryCollection(values).Build();
    }

    public string DatabaseName { get; }
    public string ConnectionString { get; }
    public string DataDirectory { get; }
    public IConfiguration Configuration { get; }
    public ServiceProvider Services { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        await ExecuteOnServerAsync($"CREATE DATABASE \"{DatabaseName}\"");

        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton(Configuration);
        services.AddServerInfrastructure(Configuration);
        services.AddMediatR(cfg =>
        {
            cfg.RegisterServicesFromAssemblyContaining<EnrollAgentCommand>();
            cfg.AddOpenBehavior(typeof(LicensePipelineBehavior<,>));
        });
        _configure?.Invoke(services);
        Services = services.BuildServiceProvider();

        await using var scope = Services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<VelriNorDbContext>();
        await db.Database.MigrateAsync();
        await SeedAsync(scope.ServiceProvider);
    }

    /// <summary>The seeding step of the server's start (it runs on every start).</summary>
    public static Task SeedAsync(IServiceProvider services) => DbSeeder.SeedAsync(
        services.GetRequiredService<VelriNorDbContext>(),
        services.GetRequiredService<IOptions<EnrollmentOptions>>(),
        services.GetRequiredService<IPasswordHasher>(),
        services.GetRequiredService<IConfiguration>(),
        services.GetRequiredService<ILoggerFactory>().CreateLogger("DbSeeder"));

    public AsyncServiceScope CreateScope() => Services.CreateAsyncScope();

    /// <summary>Runs <paramref name="action"/> with a service of a fresh scope.</summary>
    public async Task<T> With<TService, T>(Func<TService, Task<T>> action) where TService : notnull
    {
        await using var scope = CreateScope();
        return await action(scope.ServiceProvider.GetRequiredService<TService>());
    }

    /// <summary>Sends through MediatR, pipeline (and licence gate) included, in a fresh scope.</summary>
    public Task<T> Send<T>(IRequest<T> request) => With<IMediator, T>(m => m.Send(request));

    public async Task Send(IRequest request)
    {
        await using var scope = CreateScope();
        await scope.ServiceProvider.GetRequiredService<IMediator>().Send(request);
    }

    /// <summary>Calls the request's handler directly, as the container builds it: behind the licence gate.</summary>
    public Task<TResponse> Handle<TRequest, TResponse>(TRequest request) where TRequest : IRequest<TResponse>
        => With<IRequestHandler<TRequest, TResponse>, TResponse>(h => h.Handle(request, CancellationToken.None));

    /// <summary>The same for a request without a response.</summary>
    public async Task Handle<TRequest>(TRequest request) where TRequest : IRequest
    {
        await using var scope = CreateScope();
        await scope.ServiceProvider.GetRequiredService<IRequestHandler<TRequest>>().Handle(request, CancellationToken.None);
    }

    public async Task DisposeAsync()
    {
        if (Services is not null)
            await Services.DisposeAsync();
        NpgsqlConnection.ClearAllPools();
        await ExecuteOnServerAsync($"DROP DATABASE IF EXISTS \"{DatabaseName}\" WITH (FORCE)");
        if (Directory.Exists(DataDirectory))
            Directory.Delete(DataDirectory, recursive: true);
    }

    private async Task ExecuteOnServerAsync(string sql)
    {
        var admin = new NpgsqlConnectionStringBuilder(_server.ConnectionString)
        {
            Database = string.IsNullOrEmpty(_server.Database) ? "postgres" : _server.Database,
            Pooling = false,
        };
        await using var connection = new NpgsqlConnection(admin.ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync();
    }
}
