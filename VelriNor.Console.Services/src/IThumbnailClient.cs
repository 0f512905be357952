/*
 * Contract to watch a computer's thumbnail as an asynchronous stream of byte arrays.
 */
namespace VelriNor.Console.Services;

public interface IThumbnailClient
{
    IAsyncEnumerable<byte[]> WatchThumbnailAsync(string computerId, CancellationToken ct = default);
}
