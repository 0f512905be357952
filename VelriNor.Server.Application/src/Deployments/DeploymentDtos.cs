/*
 * Records that carry deployment data to callers: each target's status, exit code and message, plus
 * a summary with counts per state.
 */
using System;
using System.Collections.Generic;

namespace VelriNor.Server.Application.Deployments;

public record DeploymentTargetDto(Guid ComputerId, string Hostname, string Status, int? ExitCode, string? Message);

/// <summary>
/// Targets and PackageFileName default to null, so a summary can be built without per-target
/// detail.
/// </summary>
public record DeploymentSummaryDto(Guid DeploymentId, string Name, DateTimeOffset CreatedAt, int Queued, int Running, int Succeeded, int Failed, IReadOnlyList<DeploymentTargetDto>? Targets = null, string? PackageFileName = null);
