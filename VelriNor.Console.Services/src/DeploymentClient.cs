/*
 * Plain records for a deployment summary with per-state counts and, optionally, its targets and
 * package file name.
 */
namespace VelriNor.Console.Services;

public record DeploymentTargetData(
    string ComputerId,
    string Hostname,
    string Status,
    int? ExitCode,
    string? Message);

public record DeploymentSummaryData(
    string DeploymentId,
    string Name,
    DateTimeOffset CreatedAt,
    int Queued,
    int Running,
    int Succeeded,
    int Failed,
    IReadOnlyList<DeploymentTargetData>? Targets = null,
    string? PackageFileName = null);
