namespace VelriNor.Server.Application.Deployments;

/// <summary>
/// Where a deployment package's bytes live. Content is streamed in rather than held as one byte array.
/// </summary>
public interface IPackageFileStore
{
    /// <summary>Streams the content into the store, limited to <paramref name="maxBytes"/>. Returns the size and checksum.</summary>
    Task<(long SizeBytes, string Checksum)> SaveAsync(Guid packageId, string fileName, IAsyncEnumerable<ReadOnlyMemory<byte>> content, long maxBytes, CancellationToken ct = default);

    /// <summary>The full path of a stored package's file.</summary>
    string GetPath(Guid packageId, string fileName);

    /// <summary>Removes a package's stored file.</summary>
    void Delete(Guid packageId);
}
