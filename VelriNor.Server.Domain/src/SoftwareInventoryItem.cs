/*
 * Many rows may share one ComputerId. InstalledAt holds only a date and may be null, while
 * CollectedAt defaults to the UTC time of creation.
 */
namespace VelriNor.Server.Domain;

/// <summary>
/// One installed software item on a computer.
/// </summary>
public class SoftwareInventoryItem
{
    public Guid Id { get; private set; } = Guid.NewGuid();
    public required Guid ComputerId { get; set; }
    public required string Name { get; set; }
    public string? Version { get; set; }
    public string? Publisher { get; set; }
    public DateOnly? InstalledAt { get; set; }
    public DateTimeOffset CollectedAt { get; set; } = DateTimeOffset.UtcNow;
}
