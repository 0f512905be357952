/*
 * Computes the lowercase hex SHA-256 of a file and keeps one process-wide cached result, keyed by
 * the file's last-write time (UTC) and length, so repeated calls rehash only after either value
 * changes.
 */
using System.Security.Cryptography;

internal static class AgentBuildHash
{
    private static readonly SemaphoreSlim Lock = new(1, 1);
    private static (DateTime, long, string)? _cached;

    public static async Task<string> GetAsync(string exePath)
    {
        var fileInfo = new FileInfo(exePath);

        // The semaphore lets only one caller at a time check and replace the single cache entry.
        await Lock.WaitAsync();
        try
        {
            if (_cached is {} entry
                && entry.Item1 == fileInfo.LastWriteTimeUtc
                && entry.Item2 == fileInfo.Length)
            {
                return entry.Item3;
            }

            await using var stream = File.OpenRead(exePath);
            var result = Convert.ToHexString(await SHA256.HashDataAsync(stream)).ToLowerInvariant();
            _cached = (fileInfo.LastWriteTimeUtc, fileInfo.Length, result);

            return result;
        }
        finally { Lock.Release(); }
    }
}
