/*
 * Contract for listing, downloading and uploading files on a remote computer named by computerId.
 * File contents pass through streams the caller owns.
 */
namespace VelriNor.Console.Services;

public interface IFileTransferClient
{
    Task<DirectoryListingData> ListDirectoryAsync(string computerId, string path, CancellationToken ct = default);
    Task DownloadFileAsync(string computerId, string remotePath, Stream destination, CancellationToken ct = default);
    Task<(bool, string)> UploadFileAsync(string computerId, string remotePath, Stream source, CancellationToken ct = default);
}
