using System.Globalization;
using System.Runtime.InteropServices;
using Grpc.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using VelriNor.Agent.Grpc;
using VelriNor.Agent.Inventory;
using VelriNor.Shared.Contracts.Grpc;

namespace VelriNor.Agent.Core;

/// <summary>
/// The agent's one loop: enrols with Agent:EnrollmentToken while it has no identity (a refusal is logged with the
/// server's message and tried again later), then heartbeats every 15 s (the server marks a computer offline after
/// 45 s of silence), taking the policy and pins each reply carries, and reports the inventory once where collectors
/// exist (Windows), retrying with the next heartbeat until the server takes it.
/// </summary>
internal sealed class AgentWorker(
    IAgentChannelFactory channels,
    AgentState state,
    IConfiguration configuration,
    ILogger<AgentWorker> logger,
    IHardwareInventoryCollector? hardware = null,
    ISoftwareInventoryCollector? software = null) : BackgroundService
{
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan EnrollRetryInterval = TimeSpan.FromMinutes(1);
    private static readonly string Version = typeof(AgentWorker).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    private readonly SystemLoad _load = new();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var client = new AgentRegistryService.AgentRegistryServiceClient(channels.GetChannel());
        while (!state.IsEnrolled && !await EnrollAsync(client, stoppingToken))
            await Task.Delay(EnrollRetryInterval, stoppingToken);

        var inventoryReported = hardware is null || software is null;
        using var timer = new PeriodicTimer(HeartbeatInterval);
        do
        {
            await HeartbeatAsync(client, stoppingToken);
            if (!inventoryReported && OperatingSystem.IsWindows())
                inventoryReported = await ReportInventoryAsync(client, stoppingToken);
        } while (await timer.WaitForNextTickAsync(stoppingToken));
    }

    private async Task<bool> EnrollAsync(AgentRegistryService.AgentRegistryServiceClient client, CancellationToken ct)
    {
        try
        {
            var enrolled = await client.EnrollAsync(new EnrollRequest
            {
                Hostname = Environment.MachineName,
                OsName = OperatingSystem.IsWindows() ? "Windows" : RuntimeInformation.OSDescription,
                OsVersion = Environment.OSVersion.Version.ToString(),
                EnrollmentToken = configuration["Agent:EnrollmentToken"] ?? "",
            }, cancellationToken: ct);
            state.SaveIdentity(enrolled.ComputerId, enrolled.AgentToken);
            logger.LogInformation("Enrolled as computer {ComputerId}.", enrolled.ComputerId);
            return true;
        }
        catch (RpcException ex)
        {
            if (!ct.IsCancellationRequested)
                logger.LogWarning("Enrolment refused ({Status}): {Message} Trying again in {Retry}.", ex.StatusCode, ex.Status.Detail, EnrollRetryInterval);
            return false;
        }
    }

    private async Task HeartbeatAsync(AgentRegistryService.AgentRegistryServiceClient client, CancellationToken ct)
    {
        try
        {
            var reply = await client.HeartbeatAsync(new HeartbeatRequest
            {
                ComputerId = state.ComputerId, AgentToken = state.AgentToken,
                CpuPct = _load.CpuPercent(), RamPct = SystemLoad.RamPercent(), AgentVersion = Version,
            }, cancellationToken: ct);
            if (reply.Policy is not null)
                state.TakePolicy(reply.Policy);
        }
        catch (RpcException ex)
        {
            if (!ct.IsCancellationRequested)
                logger.LogWarning("Heartbeat failed ({Status}): {Message}", ex.StatusCode, ex.Status.Detail);
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private async Task<bool> ReportInventoryAsync(AgentRegistryService.AgentRegistryServiceClient client, CancellationToken ct)
    {
        try
        {
            await client.ReportInventoryAsync(ToReport(state.ComputerId!, state.AgentToken!, hardware!.Collect(), software!.Collect()), cancellationToken: ct);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            if (!ct.IsCancellationRequested)
                logger.LogWarning(ex, "Inventory report failed; trying again with the next heartbeat.");
            return false;
        }
    }

    /// <summary>The collectors' snapshots as the server's report: proto strings take no null (""), dates as yyyy-MM-dd.</summary>
    internal static InventoryReport ToReport(string computerId, string agentToken, HardwareSnapshot hardware, IReadOnlyList<SoftwareItem> software) => new()
    {
        ComputerId = computerId,
        AgentToken = agentToken,
        Hardware = new HardwareInfo
        {
            CpuModel = hardware.CpuModel ?? "",
            CpuCores = hardware.CpuCores,
            RamTotalMb = hardware.RamTotalMb,
            Gpu = hardware.Gpu ?? "",
            Disks = { hardware.Disks.Select(d => new DiskInfo { Name = d.Name, SizeGb = d.SizeGb, FreeGb = d.FreeGb }) },
        },
        Software =
        {
            software.Select(s => new SoftwareEntry
            {
                Name = s.Name,
                Version = s.Version ?? "",
                Publisher = s.Publisher ?? "",
                InstalledDate = s.InstalledAt?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
            }),
        },
    };
}
