using VelriNor.Server.Domain;

namespace VelriNor.Server.Application.Computers;

/// <summary>One row of the computer list: the fields the dashboard table needs at a glance.</summary>
/// <param name="ComputerId">The computer's id.</param>
/// <param name="Hostname">The machine's host name as the agent reports it.</param>
/// <param name="Status">The machine's current status.</param>
/// <param name="OsName">Operating system name (e.g. "Windows").</param>
/// <param name="OsVersion">Operating system version string.</param>
/// <param name="AgentVersion">Version of the agent software running on the machine.</param>
/// <param name="LastSeenAt">When the agent last reported in; null if it never has.</param>
/// <param name="CpuPct">Most recent CPU use.</param>
/// <param name="RamPct">Most recent memory use.</param>
/// <param name="IpAddress">The address the agent last reported from.</param>
/// <param name="TenantId">The tenant that owns the computer.</param>
public record ComputerSummaryDto(
    Guid ComputerId,
    string Hostname,
    ComputerStatus Status,
    string? OsName,
    string? OsVersion,
    string? AgentVersion,
    DateTimeOffset? LastSeenAt,
    float CpuPct,
    float RamPct,
    string? IpAddress,
    Guid TenantId)
{
    /// <summary>
    /// Turn a database <see cref="Computer"/> row into this list shape.
    /// </summary>
    /// <param name="c">The computer entity to convert.</param>
    /// <returns>The list-row shape built from that entity.</returns>
    public static ComputerSummaryDto FromEntity(Computer c) => new(
        c.Id, c.Hostname, c.Status, c.OsName, c.OsVersion, c.AgentVersion,
        c.LastSeenAt, c.LastCpuPct, c.LastRamPct, c.IpAddress, c.TenantId);
}
