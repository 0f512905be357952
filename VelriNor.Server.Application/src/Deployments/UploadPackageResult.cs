using System;

namespace VelriNor.Server.Application.Deployments;

/// <summary>
/// Result of uploading a package binary.
/// </summary>
public record UploadPackageResult(Guid PackageId, string FileName, long SizeBytes, string Sha256);
