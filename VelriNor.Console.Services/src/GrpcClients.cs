using System.Linq;
using VelriNor.Shared.Contracts.Grpc;
using Grpc.Core;

namespace VelriNor.Console.Services;

/// <summary>The authenticated user's session, shared across the app.</summary>
public interface ISessionState
{
    bool IsAuthenticated { get; }
    string? AccessToken { get; }
    string? RefreshToken { get; }
    System.DateTimeOffset AccessTokenExpiresAt { get; }
    string? DisplayName { get; }

    /// <summary>Raised whenever the session is established or cleared.</summary>
    event Action? Changed;

    void SetSession(
        string accessToken,
        string refreshToken,
        System.DateTimeOffset accessTokenExpiresAt,
        string displayName);

    void Clear();
}

public class SessionState : ISessionState
{
    public string? AccessToken { get; private set; }
    public string? RefreshToken { get; private set; }
    public System.DateTimeOffset AccessTokenExpiresAt { get; private set; }
    public string? DisplayName { get; private set; }

    public bool IsAuthenticated => AccessToken != null;

    public event Action? Changed;

    public void SetSession(
        string accessToken,
        string refreshToken,
        System.DateTimeOffset accessTokenExpiresAt,
        string displayName)
    {
        AccessToken = accessToken;
        RefreshToken = refreshToken;
        AccessTokenExpiresAt = accessTokenExpiresAt;
        DisplayName = displayName;
        Changed?.Invoke();
    }

    public void Clear()
    {
        AccessToken = null;
        RefreshToken = null;
        AccessTokenExpiresAt = default;
        DisplayName = null;
        Changed?.Invoke();
    }
}

/// <summary>File and directory listing for one remote Agent, carried on its consented session.</summary>
public interface IFileTransferClient
{
    /// <summary>Lists one remote directory, opening a consented file-transfer session first.</summary>
    Task<DirectoryListingData> ListDirectoryAsync(string computerId, string path, CancellationToken ct = default);

    /// <summary>
    /// Downloads one remote file to a local stream, verifying the
    /// server's SHA-256 against the received bytes.
    /// </summary>
    Task DownloadFileAsync(string computerId, string remotePath, Stream destination, CancellationToken ct = default);

    /// <summary>
    /// Uploads one local file to a remote path, hashing it as it goes so the Agent can verify
    /// the bytes.
    /// </summary>
    Task<(bool Succeeded, string Message)> UploadFileAsync(
        string computerId, string remotePath, Stream source, CancellationToken ct = default);
}

/// <summary>One remote file or directory, flattened from the gRPC listing for the UI.</summary>
public record FileEntryData(string Name, bool IsDirectory, long SizeBytes, DateTimeOffset ModifiedAt);

/// <summary>One remote directory listing, flattened from the gRPC response for the UI.</summary>
public record DirectoryListingData(string Path, IReadOnlyList<FileEntryData> Entries);

public class FileTransferClient : IFileTransferClient
{
    private IServerChannelProvider _channelProvider;
    private IRemoteSessionClient _sessionClient;
    private const int ChunkSizeBytes = 64 * 1024;

    public FileTransferClient(IServerChannelProvider channelProvider, IRemoteSessionClient sessionClient)
    {
        _channelProvider = channelProvider;
        _sessionClient = sessionClient;
    }

    public async Task<DirectoryListingData> ListDirectoryAsync(
        string computerId, string path, CancellationToken ct = default)
    {
        using var call = await OpenAsync(computerId, ct);
        await call.RequestStream.WriteAsync(new FileOpRequest
        {
            ListDirectory = new ListDirectoryOp { Path = path },
        });
        await call.RequestStream.CompleteAsync();

        await foreach (var result in call.ResponseStream.ReadAllAsync(ct))
        {
            if (result.ResultCase == FileOpResult.ResultOneofCase.Error)
                throw new InvalidOperationException(result.Error.Message);

            if (result.ResultCase == FileOpResult.ResultOneofCase.DirectoryListing)
            {
                var listing = result.DirectoryListing;
                return new DirectoryListingData(
                    listing.Path,
                    listing.Entries.Select(e => new FileEntryData(
                        e.Name, e.IsDirectory, e.SizeBytes,
                        System.DateTimeOffset.FromUnixTimeMilliseconds(e.ModifiedUnixMs))).ToList());
            }
        }

        throw new InvalidOperationException("Agent closed the file-transfer session without a response.");
    }

    public async Task DownloadFileAsync(
        string computerId, string remotePath, Stream destination, CancellationToken ct = default)
    {
        using var call = await OpenAsync(computerId, ct);
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(
            System.Security.Cryptography.HashAlgorithmName.SHA256);
        await call.RequestStream.WriteAsync(new FileOpRequest
        {
            DownloadFile = new DownloadFileOp { Path = remotePath },
        });
        await call.RequestStream.CompleteAsync();

        await foreach (var result in call.ResponseStream.ReadAllAsync(ct))
        {
            if (result.ResultCase == FileOpResult.ResultOneofCase.Error)
                throw new InvalidOperationException(result.Error.Message);

            if (result.ResultCase != FileOpResult.ResultOneofCase.FileChunk)
                continue;

            var chunk = result.FileChunk;
            if (chunk.Data.Length > 0)
            {
                hash.AppendData(chunk.Data.Span);
                await destination.WriteAsync(chunk.Data.Memory, ct);
            }

            if (chunk.IsFinal)
            {
                var actual = Convert.ToHexString(hash.GetHashAndReset());
                if (string.IsNullOrEmpty(chunk.Sha256) ||
                    !string.Equals(actual, chunk.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Downloaded file failed its integrity check (SHA-256 mismatch).");
                }

                await destination.FlushAsync(ct);
                return;
            }
        }

        throw new InvalidDataException("Download was cut off before the last chunk arrived.");
    }

    public async Task<(bool Succeeded, string Message)> UploadFileAsync(
        string computerId, string remotePath, Stream source, CancellationToken ct = default)
    {
        using var call = await OpenAsync(computerId, ct);
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(
            System.Security.Cryptography.HashAlgorithmName.SHA256);

        // Read one chunk ahead so the final, hash-carrying chunk is identified as it is
        // sent, rather than after a second pass over the file.
        var current = new byte[ChunkSizeBytes];
        var next = new byte[ChunkSizeBytes];
        var currentLength = await source.ReadAsync(current, ct);

        while (true)
        {
            var nextLength = currentLength == 0 ? 0 : await source.ReadAsync(next, ct);
            var isFinal = nextLength == 0;
            hash.AppendData(current, 0, currentLength);

            var chunk = new UploadFileChunk
            {
                Path = remotePath,
                Data = Google.Protobuf.ByteString.CopyFrom(current, 0, currentLength),
                IsFinal = isFinal,
            };
            if (isFinal)
                chunk.Sha256 = Convert.ToHexString(hash.GetHashAndReset());

            await call.RequestStream.WriteAsync(new FileOpRequest { UploadChunk = chunk }, ct);

            if (isFinal)
                break;

            (current, next) = (next, current);
            currentLength = nextLength;
        }

        await call.RequestStream.CompleteAsync();

        await foreach (var result in call.ResponseStream.ReadAllAsync(ct))
        {
            switch (result.ResultCase)
            {
                case FileOpResult.ResultOneofCase.Error:
                    return (false, result.Error.Message);

                case FileOpResult.ResultOneofCase.UploadAck:
                    return (result.UploadAck.Succeeded, result.UploadAck.Message);
            }
        }

        return (false, "Agent closed the session without confirming the upload.");
    }

    /// <summary>Requests a token for one file-transfer session, then opens its stream.</summary>
    private async Task<AsyncDuplexStreamingCall<FileOpRequest, FileOpResult>> OpenAsync(
        string computerId, CancellationToken ct)
    {
        var token = await _sessionClient.RequestSessionAsync(computerId, "file_transfer", ct);

        var client = new FileTransferService.FileTransferServiceClient(_channelProvider.GetCallInvoker());
        var metadata = new Metadata { { "session-token", token } };
        return client.StreamFileOps(metadata, cancellationToken: ct);
    }
}
