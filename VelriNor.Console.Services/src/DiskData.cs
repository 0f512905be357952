namespace VelriNor.Console.Services;

/// <summary>Disk summary for the hardware panel.</summary>
public record DiskData(string Name, double SizeGb, double FreeGb);
