namespace VelriNor.Console.Services;

/// <summary>
/// A registered computer as shown on the inventory page.
/// </summary>
public record ComputerRow(
    string ComputerId,
    string Hostname,
    string Status,
    string OsName,
    string OsVersion,
    string AgentVersion,
    DateTimeOffset? LastSeenAt,
    float CpuPct,
    float RamPct,
    string IpAddress);
