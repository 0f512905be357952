using System.Security.Cryptography;
using VelriNor.Server.Application.Deployments;
using Microsoft.Extensions.Options;

namespace VelriNor.Server.Infrastructure.Deployments;

public class PackageStorageOptions
{
    public const string SectionName = "Packages";
    public string RootDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "VelriNor", "Server", "Packages");
}

/// <summary>
/// Streams uploaded package content onto disk under a per-package folder, computing the SHA-256
/// hash and enforcing the declared byte ceiling as it goes. The file name is reduced to its last
/// path segment and the resolved path is checked against the package root before any write, so a
/// crafted name cannot escape the store.
/// </summary>
public class FileSystemPackageStore : IPackageFileStore
{
    private readonly string _root;

    public FileSystemPackageStore(IOptions<PackageStorageOptions> options)
    {
        _root = Path.GetFullPath(options.Value.RootDirectory);
    }

    public async Task<(long SizeBytes, string Checksum)> SaveAsync(
        Guid packageId, string fileName, IAsyncEnumerable<ReadOnlyMemory<byte>> content,
        long maxBytes, CancellationToken ct = default)
    {
        var path = GetPath(packageId, fileName);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        try
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long total = 0;
            await using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 80 * 1024, useAsync: true);
            await foreach (var chunk in content.WithCancellation(ct))
            {
                total += chunk.Length;
                if (total > maxBytes)
                    throw new ArgumentException("The upload is larger than its declared size.");
                hash.AppendData(chunk.Span);
                await file.WriteAsync(chunk, ct);
            }
            return (total, Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant());
        }
        catch
        {
            Delete(packageId);
            throw;
        }
    }

    public string GetPath(Guid packageId, string fileName)
    {
        var dir = Path.Combine(_root, packageId.ToString("D"));
        var full = Path.GetFullPath(Path.Combine(dir, Path.GetFileName(fileName)));
        if (!full.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Invalid package file name.");
        return full;
    }

    public void Delete(Guid packageId)
    {
        try { Directory.Delete(Path.Combine(_root, packageId.ToString("D")), recursive: true); }
        catch (DirectoryNotFoundException) { }
    }
}
