using Google.Protobuf;
using Grpc.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using VelriNor.Agent.Grpc;
using VelriNor.Shared.Contracts.Grpc;
using VelriNor.Shared.Security;

namespace VelriNor.Agent.Core;

/// <summary>
/// The agent's deployments: keeps WatchDeployments open and runs each job in turn (<see cref="DeploymentJobRunner"/>)
/// within the heartbeat policy's deployment timeout, reporting "downloading" and "installing" progress, then the final
/// result once. The job in flight is kept in deployment.json beside state.json as the result still to report ("cut
/// short" until the job ends), so a job that a restart interrupted is reported failed when the stream reopens.
/// </summary>
internal sealed class DeploymentWorker(
    IAgentChannelFactory channels,
    AgentState state,
    IConfiguration configuration,
    ILogger<DeploymentWorker> logger) : BackgroundService
{
    /// <summary>The server's default policy, until a heartbeat names one.</summary>
    private const int DefaultTimeoutMinutes = 60;

    private static string RecordPath => Path.Combine(AgentInstaller.ConfigDir, "deployment.json");

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var client = new DeploymentService.DeploymentServiceClient(channels.GetChannel());
        // The package download trusts the server as the gRPC channel does; the deployment timeout bounds it.
        using var http = new HttpClient(ServerCertificatePin.CreateHandler(() => state.Pins, null))
        {
            BaseAddress = new Uri(configuration["Agent:ServerAddress"]!),
            Timeout = Timeout.InfiniteTimeSpan,
        };
        var runner = new DeploymentJobRunner(http, state);
        await AgentStream.KeepOpenAsync(state, logger, "WatchDeployments", async ct =>
        {
            if (File.Exists(RecordPath))
                await FinishAsync(client, DeploymentResult.Parser.ParseJson(await File.ReadAllTextAsync(RecordPath, ct)), ct);
            using var call = client.WatchDeployments(
                new WatchDeploymentsRequest { ComputerId = state.ComputerId, AgentToken = state.AgentToken }, cancellationToken: ct);
            await foreach (var job in call.ResponseStream.ReadAllAsync(ct))
                await RunAsync(client, runner, job, ct);
        }, stoppingToken);
    }

    private async Task RunAsync(DeploymentService.DeploymentServiceClient client, DeploymentJobRunner runner, DeploymentJob job, CancellationToken ct)
    {
        logger.LogInformation("Deployment {DeploymentId} received ({Type}).", job.DeploymentId, job.PackageType is "" ? job.FileName : job.PackageType);
        Keep(Failed(job.DeploymentId, "The agent stopped before the deployment finished."));
        var minutes = state.Policy?.DeploymentTimeoutMinutes is > 0 and var limit ? limit : DefaultTimeoutMinutes;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromMinutes(minutes));
        DeploymentResult result;
        try
        {
            var (succeeded, exitCode, output) = await runner.RunAsync(job, status => ProgressAsync(client, job.DeploymentId, status, timeout.Token), timeout.Token);
            result = new DeploymentResult { DeploymentId = job.DeploymentId, Succeeded = succeeded, ExitCode = exitCode, Output = output };
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            result = Failed(job.DeploymentId, $"Stopped after {minutes} minute(s): the deployment timeout.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            result = Failed(job.DeploymentId, ex.Message);
        }
        await FinishAsync(client, result, ct);
    }

    /// <summary>A progress report; one that doesn't reach the server leaves the job running.</summary>
    private async Task ProgressAsync(DeploymentService.DeploymentServiceClient client, string deploymentId, string status, CancellationToken ct)
    {
        try
        {
            await client.ReportDeploymentResultAsync(WithIdentity(new DeploymentResult { DeploymentId = deploymentId, Status = status }), cancellationToken: ct);
        }
        catch (RpcException ex) when (!ct.IsCancellationRequested)
        {
            logger.LogWarning("Deployment {DeploymentId}: progress \"{Status}\" not reported ({Code}).", deploymentId, status, ex.StatusCode);
        }
    }

    /// <summary>Keeps the final result until the server has it: a failed report is sent again when the stream reopens.</summary>
    private async Task FinishAsync(DeploymentService.DeploymentServiceClient client, DeploymentResult result, CancellationToken ct)
    {
        Keep(result);
        await client.ReportDeploymentResultAsync(WithIdentity(result), cancellationToken: ct);
        File.Delete(RecordPath);
        logger.LogInformation("Deployment {DeploymentId} {Outcome} (exit code {ExitCode}).",
            result.DeploymentId, result.Succeeded ? "succeeded" : "failed", result.ExitCode);
    }

    private static void Keep(DeploymentResult result)
    {
        Directory.CreateDirectory(AgentInstaller.ConfigDir);
        File.WriteAllText(RecordPath + ".tmp", JsonFormatter.Default.Format(result));
        File.Move(RecordPath + ".tmp", RecordPath, overwrite: true);
    }

    private DeploymentResult WithIdentity(DeploymentResult result)
    {
        var sent = result.Clone();
        (sent.ComputerId, sent.AgentToken) = (state.ComputerId, state.AgentToken);
        return sent;
    }

    private static DeploymentResult Failed(string deploymentId, string reason)
        => new() { DeploymentId = deploymentId, Succeeded = false, ExitCode = -1, Output = reason };
}
