/*
 * Holds one enrolled machine and its latest agent-reported state. A new instance starts Pending at
 * version "0.0.0". Each RecordHeartbeat call stamps LastSeenAt with the current UTC time, sets
 * Status to Online and replaces the agent version and the CPU and RAM readings.
 */
namespace VelriNor.Server.Domain;

public enum ComputerStatus { Pending, Online, Offline, Quarantined }

public class Computer
{
    public static readonly TimeSpan OfflineThreshold = TimeSpan.FromSeconds(45);

    public Guid Id { get; private set; } = Guid.NewGuid();
    public required Guid TenantId { get; set; }
    public required string Hostname { get; set; }
    public required string AgentTokenHash { get; set; }
    public string? OsName { get; set; }
    public string? OsVersion { get; set; }
    public string AgentVersion { get; set; } = "0.0.0";
    public DateTimeOffset? LastSeenAt { get; set; }
    public DateTimeOffset EnrolledAt { get; private set; } = DateTimeOffset.UtcNow;
    public ComputerStatus Status { get; set; } = ComputerStatus.Pending;
    public float LastCpuPct { get; set; }
    public float LastRamPct { get; set; }
    public string? IpAddress { get; set; }

    /// <summary>
    /// An omitted cpuPct or ramPct defaults to 0, so it overwrites the earlier reading with 0
    /// instead of keeping it.
    /// </summary>
    public void RecordHeartbeat(string agentVersion, float cpuPct = 0f, float ramPct = 0f, string? ipAddress = null)
    {
        LastSeenAt = DateTimeOffset.UtcNow;
        AgentVersion = agentVersion;
        Status = ComputerStatus.Online;
        LastCpuPct = cpuPct;
        LastRamPct = ramPct;
        // Only overwrite the stored IP when this heartbeat actually carried one;
        // an empty input never erases a known address.
        if (!string.IsNullOrWhiteSpace(ipAddress))
        {
            IpAddress = ipAddress;
        }
    }
}
