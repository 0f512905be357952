namespace VelriNor.Server.Application.Deployments;

/// <summary>Pushes deployment jobs to the live stream of the target computer.</summary>
public interface IDeploymentNotifier
{
    /// <summary>
    /// Computer ids are strings here, unlike the Guids elsewhere, so Notify and Subscribe must use
    /// the same string format.
    /// </summary>
    void Notify(string computerId, DeploymentJobDto job);

    IAsyncEnumerable<DeploymentJobDto> Subscribe(string computerId, CancellationToken ct);
}
