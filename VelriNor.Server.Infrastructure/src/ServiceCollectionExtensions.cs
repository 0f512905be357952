/*
 * Registers the server's infrastructure implementations with the dependency-injection container:
 * an EF Core context on Npgsql, options bound from configuration sections, request-scoped
 * repositories and stores, and process-wide singletons for in-memory relays, notifiers, queues and
 * licensing. Scoped services get one instance per request scope and can share that scope's
 * database context. Singletons keep their state for the whole process. Some singletons are
 * registered once and then exposed under several interfaces through factories, so every view
 * shares one instance.
 */
using System.Net.Http;
using System.Reflection;
using VelriNor.Server.Application.Alerts;
using VelriNor.Server.Application.AgentCommands;
using VelriNor.Server.Application.Auditing;
using VelriNor.Server.Application.Auth;
using VelriNor.Server.Application.Chat;
using VelriNor.Server.Application.Computers;
using VelriNor.Server.Application.Deployments;
using VelriNor.Server.Application.Licensing;
using VelriNor.Server.Application.ServerSettings;
using VelriNor.Server.Application.Sessions;
using VelriNor.Server.Application.FileTransfer;
using VelriNor.Server.Application.Terminal;
using VelriNor.Server.Application.Thumbnails;
using VelriNor.Server.Application.Users;
using VelriNor.Server.Application.VoiceCalls;
using VelriNor.Server.Infrastructure.Alerts;
using VelriNor.Server.Infrastructure.AgentCommands;
using VelriNor.Server.Infrastructure.Auditing;
using VelriNor.Server.Infrastructure.Auth;
using VelriNor.Server.Infrastructure.Chat;
using VelriNor.Server.Infrastructure.Computers;
using VelriNor.Server.Infrastructure.Deployments;
using VelriNor.Server.Infrastructure.Licensing;
using VelriNor.Server.Infrastructure.Persistence;
using VelriNor.Server.Infrastructure.ServerSettings;
using VelriNor.Server.Infrastructure.Sessions;
using VelriNor.Server.Infrastructure.FileTransfer;
using VelriNor.Server.Infrastructure.Terminal;
using VelriNor.Server.Infrastructure.Thumbnails;
using VelriNor.Server.Infrastructure.VoiceCalls;
using VelriNor.Shared.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace VelriNor.Server.Infrastructure;

/// <summary>
/// Composition root for the infrastructure layer — the pieces that talk to the outside world (Postgres,
/// the file system, the licensing vendor). The host registers this; the application layer only sees the
/// interfaces it defines.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Extension entry point the host calls once at startup; it returns the same collection so
    /// calls can be chained.
    /// </summary>
    public static IServiceCollection AddServerInfrastructure(
        this IServiceCollection services, IConfiguration configuration)
    {
        // Both the context and its options are scoped, so each request scope gets its own context
        // built from the "VelriNor" connection string; repositories below are scoped so they can
        // depend on it.
        services.AddDbContext<VelriNorDbContext>(options =>
            options.UseNpgsql(configuration.GetConnectionString("VelriNor")),
            contextLifetime: ServiceLifetime.Scoped, optionsLifetime: ServiceLifetime.Scoped);

        // Binding a section that is absent from configuration leaves the options at their default
        // values instead of throwing, so a missing "Jwt" section only shows up when the values are
        // used.
        services.Configure<JwtOptions>(configuration.GetSection("Jwt"));
        services.Configure<EnrollmentOptions>(configuration.GetSection("Enrollment"));
        services.Configure<AgentUpdateOptions>(configuration.GetSection("AgentUpdate"));
        services.Configure<PackageStorageOptions>(configuration.GetSection("Packages"));
        services.Configure<ServerSettingsOptions>(configuration.GetSection("ServerSettings"));

        services.AddScoped<IComputerRepository, ComputerRepository>();
        services.AddScoped<IInventoryRepository, InventoryRepository>();
        services.AddScoped<IUserRepository, UserRepository>();
        services.AddScoped<IUserAdminStore, UserAdminStore>();
        services.AddScoped<UserAdministrationService>();
        // IOptionsSnapshot is itself scoped and re-read for each scope, which is why this service
        // and the enrollment validator are registered as scoped: settings reloaded from
        // configuration apply from the next request.
        services.AddScoped<IJwtTokenService>(sp =>
            new JwtTokenService(sp.GetRequiredService<IOptionsSnapshot<JwtOptions>>()));
        services.AddScoped<IEnrollmentTokenValidator>(sp =>
            new EnrollmentTokenValidator(sp.GetRequiredService<IOptionsSnapshot<EnrollmentOptions>>()));
        services.AddSingleton<IPasswordHasher, Argon2PasswordHasher>();
        // TimeProvider is injectable, but the limiter and command queue receive
        // TimeProvider.System directly, so replacing this registration does not change the clock
        // they use.
        services.AddSingleton(TimeProvider.System);
        // As a singleton, attempt counts persist across requests, but only within this process.
        services.AddSingleton<ILoginAttemptLimiter>(_ => new InMemoryLoginAttemptLimiter(TimeProvider.System));
        // One broadcaster instance is resolved behind both the publisher and stream interfaces, so
        // events published through one reach subscribers of the other; registering the two
        // interfaces with their own types would create unconnected instances.
        services.AddSingleton<ComputerEventBroadcaster>();
        services.AddSingleton<IComputerEventPublisher>(sp => sp.GetRequiredService<ComputerEventBroadcaster>());
        services.AddSingleton<IComputerEventStream>(sp => sp.GetRequiredService<ComputerEventBroadcaster>());
        services.AddSingleton<IFleetTrendStore, InMemoryFleetTrendStore>();
        services.AddSingleton<ISessionRelayStore, InMemorySessionRelayStore>();
        services.AddSingleton<ISessionInviteNotifier, InMemorySessionInviteNotifier>();
        services.AddSingleton<IThumbnailHub, InMemoryThumbnailHub>();
        services.AddSingleton<IFileTransferRelayStore, InMemoryFileTransferRelayStore>();
        services.AddSingleton<ITerminalRelayStore, InMemoryTerminalRelayStore>();
        services.AddSingleton<IVoiceCallRelayStore, InMemoryVoiceCallRelayStore>();
        // Each relay store is also exposed as an IActiveRelaySource by resolving the same
        // singleton, so the source shares the store's state. Resolving
        // IEnumerable<IActiveRelaySource> yields all four, while resolving a single one returns
        // the last registered, the voice-call store. The cast throws InvalidCastException at
        // resolve time if a store type does not implement the interface.
        services.AddSingleton<IActiveRelaySource>(sp => (IActiveRelaySource)sp.GetRequiredService<ISessionRelayStore>());
        services.AddSingleton<IActiveRelaySource>(sp => (IActiveRelaySource)sp.GetRequiredService<IFileTransferRelayStore>());
        services.AddSingleton<IActiveRelaySource>(sp => (IActiveRelaySource)sp.GetRequiredService<ITerminalRelayStore>());
        services.AddSingleton<IActiveRelaySource>(sp => (IActiveRelaySource)sp.GetRequiredService<IVoiceCallRelayStore>());
        services.AddScoped<IAuditLogger, AuditLogger>();
        services.AddScoped<IDeploymentRepository, DeploymentRepository>();
        services.AddSingleton<IDeploymentNotifier, InMemoryDeploymentNotifier>();
        services.AddSingleton<IPackageFileStore, FileSystemPackageStore>();
        services.AddScoped<IScheduledTaskRepository, ScheduledTaskRepository>();
        services.AddScoped<IAlertRepository, AlertRepository>();
        AddLicensing(services, configuration);
        services.AddSingleton<IAgentCommandQueue>(_ => new InMemoryAgentCommandQueue(TimeProvider.System));
        services.AddScoped<IChatRepository, ChatRepository>();
        services.AddSingleton<IChatNotifier, InMemoryChatNotifier>();

        // The cache is a singleton and the store below is scoped, so anything held in the cache
        // lives for the process rather than for one request.
        services.AddSingleton<ServerSettingsCache>();
        services.AddScoped<IServerSettingsStore, ServerSettingsStore>();
        services.AddSingleton<IServerConfigFile, ServerConfigFile>();
        services.AddSingleton<IAgentSetupBuilder, AgentSetupBuilder>();
        services.AddSingleton<IServerHost, WindowsServerHost>();
        services.AddSingleton<IServerCertificateStore, ServerCertificateStore>();
        services.AddScoped<IDatabaseMaintenance, DatabaseMaintenance>();
        services.AddScoped<IDataRetentionCleaner, DataRetentionCleaner>();
        services.AddScoped<ServerAdministrationService>();
        return services;
    }

    /// <summary>
    /// Wires the licensing module: the vendor HTTPS client, the plan catalogue, and the license state and store.
    /// </summary>
    private static void AddLicensing(IServiceCollection services, IConfiguration configuration)
    {
        // Each options type is bound here and then re-registered as a plain singleton taken from
        // IOptions<T>.Value. IOptions computes the value once, so consumers of the plain type do
        // not see later configuration reloads.
        services.Configure<LicensingOptions>(configuration.GetSection("Licensing"));
        services.Configure<SupportOptions>(configuration.GetSection("Support"));
        services.AddSingleton<LicensingOptions>(sp => sp.GetRequiredService<IOptions<LicensingOptions>>().Value);
        services.AddSingleton<SupportOptions>(sp => sp.GetRequiredService<IOptions<SupportOptions>>().Value);

        // The version reported is the entry assembly's informational version without its build-metadata suffix.
        services.AddSingleton(new LicensingHostInfo(
            Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion.Split('+')[0] ?? "0.0.0",
            Environment.MachineName,
            configuration.GetValue<Guid>("Enrollment:DefaultTenantId")));

        // These licensing services are singletons, so a single instance of each serves the whole
        // process.
        services.AddSingleton<ILicenseIntegrity, LicenseIntegrity>();
        services.AddSingleton<IMachineFingerprint, MachineFingerprint>();
        services.AddSingleton<ILicenseLocalMarkerStore, LicenseLocalMarkerStore>();
        services.AddSingleton<ILicenseState, LicenseStateService>();

        // Each licensing client gets its own handler whose pooled connections are recycled every 15 minutes,
        // and its own per-call timeout.
        services.AddSingleton<ILicenseVendorClient>(sp =>
        {
            // Recycling pooled connections makes a long-lived client resolve the vendor host again
            // instead of reusing one address for the life of the process.
            var handler = new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(15) };
            // The client is created once inside the singleton factory and reused for every call. A
            // call running past 20 seconds is cancelled with a TaskCanceledException.
            return new LicenseVendorClient(
                new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) },
                sp.GetRequiredService<LicensingOptions>(),
                sp.GetRequiredService<ILogger<LicenseVendorClient>>());
        });
        services.AddSingleton<ILicensePlanCatalog>(sp =>
        {
            // MaxResponseContentBufferSize caps the catalogue response at 256 KiB.
            var handler = new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(15) };
            // 256 * 1024 is 262,144 bytes; a buffered response larger than that fails with an
            // HttpRequestException instead of being read in full.
            return new LicensePlanCatalog(
                new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30), MaxResponseContentBufferSize = 256 * 1024 },
                sp.GetRequiredService<LicensingOptions>(),
                sp.GetRequiredService<TimeProvider>(),
                sp.GetRequiredService<ILogger<LicensePlanCatalog>>());
        });

        // The store and manager are scoped, so the singletons registered above cannot take them as
        // constructor dependencies.
        services.AddScoped<ILicenseStore, LicenseStore>();
        services.AddScoped<LicenseManager>();
    }
}
