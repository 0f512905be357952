namespace VelriNor.Server.Application.Deployments;

/// <summary>
/// One job pushed to an agent: a script, or a package the agent downloads from
/// <c>/packages/{PackageId}</c> and checks against <see cref="Sha256"/>. The package fields are null
/// for a script-only job.
/// </summary>
public record DeploymentJobDto(
    string DeploymentId,
    string Script,
    string PackageType,
    string? PackageId,
    string? FileName,
    string? Sha256,
    string? Arguments,
    long SizeBytes);
