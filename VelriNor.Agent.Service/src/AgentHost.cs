using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using VelriNor.Agent.Core;
using VelriNor.Agent.Grpc;
using VelriNor.Agent.Inventory;
using VelriNor.Agent.SessionHost;

namespace VelriNor.Agent.Service;

/// <summary>
/// The agent's start: install.json (<see cref="AgentInstaller.ConfigPath"/>, optional), then environment and command
/// line over it; the address upgrade and the token unwrap before anything reads them; the session helper; the pinned
/// channel (installer pins, then the heartbeat's); the inventory collectors on Windows; and the workers: enrolment and
/// heartbeat, commands, sessions, thumbnails and deployments.
/// </summary>
internal static class AgentHost
{
    public static HostApplicationBuilder CreateBuilder(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);
        builder.Configuration.AddJsonFile(AgentInstaller.ConfigPath, optional: true);
        builder.Configuration.AddEnvironmentVariables();
        builder.Configuration.AddCommandLine(args);
        ServerAddressUpgrade.Apply(builder.Configuration);
        InstallTokenProtection.Decrypt(builder.Configuration);

        builder.Services.AddWindowsService(options => options.ServiceName = "VelriNorAgent");
        builder.Services.AddSingleton(EmbeddedHelperExtractor.Resolve());
        builder.Services.AddSingleton(_ => new SessionDesktop(Console.Out, Console.In));
        builder.Services.AddSingleton<AgentState>();
        var serverAddress = builder.Configuration["Agent:ServerAddress"]
            ?? throw new InvalidOperationException($"Agent:ServerAddress is not set (install.json: {AgentInstaller.ConfigPath}).");
        builder.Services.AddSingleton<IAgentChannelFactory>(sp =>
        {
            var state = sp.GetRequiredService<AgentState>();
            return new AgentChannelFactory(serverAddress, () => state.Pins);
        });
        if (OperatingSystem.IsWindows())
        {
            builder.Services.AddSingleton<IHardwareInventoryCollector, HardwareInventoryCollector>();
            builder.Services.AddSingleton<ISoftwareInventoryCollector, SoftwareInventoryCollector>();
        }
        builder.Services.AddHostedService<AgentWorker>();
        builder.Services.AddHostedService<CommandWorker>();
        builder.Services.AddHostedService<SessionWorker>();
        builder.Services.AddHostedService<ThumbnailWorker>();
        builder.Services.AddHostedService<DeploymentWorker>();
        return builder;
    }
}
