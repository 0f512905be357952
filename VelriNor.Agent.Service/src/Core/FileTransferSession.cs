using System.Security.Cryptography;
using Google.Protobuf;
using Grpc.Core;
using VelriNor.Shared.Contracts.Grpc;

namespace VelriNor.Agent.Core;

/// <summary>
/// One file-transfer session (PublishFileOps) on this computer's own file system: the operator's one operation is
/// answered, then the agent completes its stream. A listing names a folder's entries (the roots for an empty path); a
/// download goes in chunks, the last carrying the file's SHA-256; an upload is written beside its target and moved into
/// place only when it matches the SHA-256 of its last chunk (UploadAck). A missing path or a refusal is answered with
/// OperationError and its reason.
/// </summary>
internal static class FileTransferSession
{
    private const int ChunkSize = 64 * 1024;

    public static async Task RunAsync(ChannelBase channel, Metadata headers, CancellationToken ct)
    {
        using var call = new FileTransferService.FileTransferServiceClient(channel).PublishFileOps(headers, cancellationToken: ct);
        var requests = call.ResponseStream;
        if (await requests.MoveNext(ct))
        {
            var request = requests.Current;
            try
            {
                switch (request.OpCase)
                {
                    case FileOpRequest.OpOneofCase.ListDirectory:
                        await call.RequestStream.WriteAsync(new FileOpResult { DirectoryListing = List(request.ListDirectory.Path) }, ct);
                        break;
                    case FileOpRequest.OpOneofCase.DownloadFile:
                        await DownloadAsync(request.DownloadFile.Path, call.RequestStream, ct);
                        break;
                    case FileOpRequest.OpOneofCase.UploadChunk:
                        await call.RequestStream.WriteAsync(new FileOpResult { UploadAck = await UploadAsync(requests, ct) }, ct);
                        break;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                await call.RequestStream.WriteAsync(new FileOpResult { Error = new OperationError { Message = ex.Message } }, ct);
            }
        }
        await call.RequestStream.CompleteAsync();
        // Whatever the operator still sends is read and dropped until the server ends the session.
        while (await requests.MoveNext(ct)) { }
    }

    private static DirectoryListing List(string path)
    {
        var listing = new DirectoryListing { Path = path };
        if (path.Length == 0)
        {
            var roots = OperatingSystem.IsWindows() ? Directory.GetLogicalDrives().Select(d => d.TrimEnd('\\')) : ["/"];
            listing.Entries.Add(roots.Select(root => new FileEntry { Name = root, IsDirectory = true }));
            return listing;
        }
        listing.Entries.Add(new DirectoryInfo(path).EnumerateFileSystemInfos().Select(entry => new FileEntry
        {
            Name = entry.Name,
            IsDirectory = entry is DirectoryInfo,
            SizeBytes = entry is FileInfo file ? file.Length : 0,
            ModifiedUnixMs = new DateTimeOffset(entry.LastWriteTimeUtc).ToUnixTimeMilliseconds(),
        }));
        return listing;
    }

    private static async Task DownloadAsync(string path, IClientStreamWriter<FileOpResult> results, CancellationToken ct)
    {
        await using var file = File.OpenRead(path);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[ChunkSize];
        FileChunk chunk;
        do
        {
            var read = await file.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false, ct);
            hash.AppendData(buffer, 0, read);
            chunk = new FileChunk { Data = ByteString.CopyFrom(buffer, 0, read), IsFinal = read < buffer.Length };
            if (chunk.IsFinal)
                chunk.Sha256 = Convert.ToHexStringLower(hash.GetHashAndReset());
            await results.WriteAsync(new FileOpResult { FileChunk = chunk }, ct);
        } while (!chunk.IsFinal);
    }

    /// <summary>Takes the upload's chunks, the current one first, up to the last.</summary>
    private static async Task<UploadAck> UploadAsync(IAsyncStreamReader<FileOpRequest> requests, CancellationToken ct)
    {
        var chunk = requests.Current.UploadChunk;
        var path = chunk.Path;
        var partial = path + ".part";
        try
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var file = new FileStream(partial, FileMode.Create, FileAccess.Write))
            {
                while (true)
                {
                    hash.AppendData(chunk.Data.Span);
                    await file.WriteAsync(chunk.Data.Memory, ct);
                    if (chunk.IsFinal)
                        break;
                    if (!await requests.MoveNext(ct))
                        return new UploadAck { Message = "The upload was cut off before its last chunk; nothing was written." };
                    chunk = requests.Current.UploadChunk;
                }
            }
            if (!string.Equals(Convert.ToHexString(hash.GetHashAndReset()), chunk.Sha256, StringComparison.OrdinalIgnoreCase))
                return new UploadAck { Message = "The upload failed its integrity check (SHA-256 mismatch); nothing was written." };
            File.Move(partial, path, overwrite: true);
            return new UploadAck { Succeeded = true, Message = $"Uploaded {path}." };
        }
        finally
        {
            if (File.Exists(partial))
                File.Delete(partial);
        }
    }
}
