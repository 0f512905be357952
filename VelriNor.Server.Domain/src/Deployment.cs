/*
 * Describes a deployment job, the computers it targets and uploaded package files. A Deployment
 * carries its package inline in PackageContent and may also refer to a DeploymentPackage through
 * PackageId. Each DeploymentTarget pairs a DeploymentId with a ComputerId and has no Id of its
 * own. A target tracks its own status, which starts as "queued", along with an optional exit code
 * and result message.
 */
namespace VelriNor.Server.Domain;

/// <summary>
/// One deployment job.
/// </summary>
public class Deployment
{
    public Guid Id { get; private set; } = Guid.NewGuid();
    public required Guid TenantId { get; set; }
    public required string Name { get; set; }
    public required string PackageType { get; set; }
    public required string PackageContent { get; set; }
    public Guid? PackageId { get; set; }
    public string? Arguments { get; set; }
    public Guid? CreatedBy { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}

public class DeploymentTarget
{
    public required Guid DeploymentId { get; set; }
    public required Guid ComputerId { get; set; }

    public string Status { get; set; } = "queued";
    public string? ResultMessage { get; set; }
    public int? ExitCode { get; set; }
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}

public class DeploymentPackage
{
    /// <summary>
    /// Unlike Deployment, this Id has a public setter, so callers may assign it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public required Guid TenantId { get; set; }
    public required string FileName { get; set; }
    public required long SizeBytes { get; set; }
    public required string Sha256 { get; set; }
    public Guid? UploadedBy { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
