namespace VelriNor.Console.Services;

/// <summary>
/// Holds an uploaded package's id, file name, byte size and Sha256 string.
/// </summary>
public record UploadedPackageData(string PackageId, string FileName, long SizeBytes, string Sha256);
