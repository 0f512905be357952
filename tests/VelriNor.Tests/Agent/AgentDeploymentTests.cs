using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using VelriNor.Agent.Core;
using VelriNor.Console.Services;
using VelriNor.Server.Application.Deployments;
using VelriNor.Server.Application.ServerSettings;
using VelriNor.Server.Domain;
using VelriNor.Tests.ConsoleServices;

namespace VelriNor.Tests.Agent;

/// <summary>
/// Deployments run by the agent's start (AgentHost) with a kept identity, created as the console and the portal
/// create them (DeploymentClient), against <see cref="ConsoleServerHost"/>, which also serves GET /packages/{id}.
/// </summary>
[Collection(AgentStartTests.Collection)]
public sealed class AgentDeploymentTests(ConsoleServerHost server) : IClassFixture<ConsoleServerHost>, IAsyncLifetime
{
    private readonly AgentRun _agent = new(server);
    /// <summary>
    /// Set in InitializeAsync once a console is signed in.
    /// </summary>
    private IDeploymentClient _deployments = null!;
    private string _computer = "";

    public async Task InitializeAsync()
    {
        _deployments = new DeploymentClient((await server.Connect().SignedInAsync()).Channel);
        _computer = await _agent.AddComputerAsync("deploy-pc");
    }

    public Task DisposeAsync()
    {
        _agent.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Polls the deployment's only target (there is one computer) until its status is one of those
    /// in until.
    /// </summary>
    private async Task<(string Status, int? ExitCode, string Message)> TargetAsync(string deploymentId, string[] until, int seconds = 30)
    {
        DeploymentTargetData target = null!;
        await _agent.UntilAsync(async () =>
        {
            target = (await _deployments.ListDeploymentsAsync()).Single(d => d.DeploymentId == deploymentId).Targets.Single();
            return until.Contains(target.Status);
        }, seconds);
        return (target.Status, target.ExitCode, target.Message);
    }

    private static readonly string[] Final = ["succeeded", "failed"];

    [Fact]
    public async Task A_script_runs_and_its_result_is_reported_and_a_job_cut_short_by_a_restart_is_reported_failed()
    {
        // A 600 s sleep keeps the job running when the host is stopped.
        var cut = await _deployments.CreateDeploymentAsync("Wait", "script", "sleep 600", [_computer]);
        using (var host = _agent.Start())
        {
            // Waiting for "installing" means the stop cuts the job while it runs, not before it
            // starts.
            await TargetAsync(cut, ["installing"]);
            await host.StopAsync();
        }
        // Created while no agent runs; the next start must pick it up.
        var script = await _deployments.CreateDeploymentAsync("Say hello", "script", "echo hello; exit 3", [_computer]);

        using (var host = _agent.Start())
        {
            // The cut job is reported failed after restart with exit code -1.
            Assert.Equal(("failed", -1, "The agent stopped before the deployment finished."), await TargetAsync(cut, Final));
            // Exit code 3 makes it failed, and the script's output becomes the message.
            Assert.Equal(("failed", 3, "hello"), await TargetAsync(script, Final));
            await host.StopAsync();
        }
        // No deployment.json remains once both jobs have finished.
        Assert.False(File.Exists(Path.Combine(_agent.Dir, "deployment.json")));
    }

    [Fact]
    public async Task An_uploaded_package_is_downloaded_and_checked_and_one_whose_hash_does_not_match_is_refused()
    {
        var file = Path.Combine(server.Database.DataDirectory, "tool.msi");
        Directory.CreateDirectory(server.Database.DataDirectory);
        // 300 KiB of zero bytes.
        await File.WriteAllBytesAsync(file, new byte[300 * 1024]);
        var good = await _deployments.UploadPackageAsync(file);
        // The same file is uploaded twice so the two packages differ only in what is stored later.
        var bad = await _deployments.UploadPackageAsync(file);
        // The second package's stored file is overwritten, so it no longer matches its recorded
        // Sha256.
        await File.WriteAllTextAsync(server.Services.GetRequiredService<IPackageFileStore>().GetPath(Guid.Parse(bad.PackageId), bad.FileName), "tampered");
        var matching = await _deployments.CreateInstallerDeploymentAsync("Install tool", good.PackageId, "", [_computer]);
        var tampered = await _deployments.CreateInstallerDeploymentAsync("Install tampered tool", bad.PackageId, "", [_computer]);

        using var host = _agent.Start();
        // Its hash matched, so it reached the installer, which runs on Windows only.
        Assert.Equal(("failed", -1, "Installers (.msi, .exe) run on Windows only."), await TargetAsync(matching, Final));
        Assert.Contains($"not {bad.Sha256}: it was not run.", (await TargetAsync(tampered, Final)).Message);
        // Neither package's download is left behind in the deployments folder.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(_agent.Dir, "deployments")));
        await host.StopAsync();
    }

    [Fact]
    public async Task A_job_past_the_policys_deployment_timeout_is_stopped_and_reported_failed()
    {
        // The one-minute timeout is stored before the agent starts.
        await server.Database.With<IServerSettingsStore, ServerSetting>(s => s.UpdateAsync(x => x.AgentDeploymentTimeoutMinutes = 1));
        using var host = _agent.Start();
        var state = host.Services.GetRequiredService<AgentState>();
        // The test waits until the agent holds the new policy, so the job runs under it.
        await _agent.UntilAsync(() => state.Policy?.DeploymentTimeoutMinutes == 1);

        var hang = await _deployments.CreateDeploymentAsync("Hang", "script", "echo started; sleep 600", [_computer]);
        // 90 s of patience covers the 1-minute timeout plus reporting.
        Assert.Equal(("failed", -1, "Stopped after 1 minute(s): the deployment timeout."), await TargetAsync(hang, Final, seconds: 90));
        await host.StopAsync();
    }
}
