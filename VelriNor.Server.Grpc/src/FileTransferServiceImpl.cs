using VelriNor.Server.Application.Auditing;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using VelriNor.Server.Application.Computers;
using VelriNor.Server.Application.FileTransfer;
using VelriNor.Server.Application.Sessions;
using Google.Protobuf;
using VelriNor.Shared.Contracts.Grpc;
using Grpc.Core;

namespace VelriNor.Server.Grpc;

public class FileTransferServiceImpl : FileTransferService.FileTransferServiceBase
{
    private readonly IMediator mediator;
    private readonly IFileTransferRelayStore relayStore;
    private readonly IAuditLogger auditLogger;

    public FileTransferServiceImpl(IMediator mediator, IFileTransferRelayStore relayStore, IAuditLogger auditLogger)
    {
        this.mediator = mediator;
        this.relayStore = relayStore;
        this.auditLogger = auditLogger;
    }

    public override async Task PublishFileOps(
        IAsyncStreamReader<FileOpResult> requestStream,
        IServerStreamWriter<FileOpRequest> responseStream,
        ServerCallContext context)
    {
        var sessionToken = RelayCalls.RequireHeader(context, "session-token");
        var computerId = RelayCalls.RequireHeader(context, "computer-id");
        var agentToken = RelayCalls.RequireHeader(context, "agent-token");

        if (!Guid.TryParse(computerId, out var computerGuid)
            || !await mediator.Send(new ValidateAgentTokenQuery(computerGuid, agentToken)))
        {
            throw new RpcException(new Status(StatusCode.Unauthenticated, "Invalid agent token."));
        }

        if (!relayStore.TryGet(sessionToken, out var relay) || relay.ComputerId != computerGuid.ToString())
        {
            throw new RpcException(new Status(StatusCode.NotFound, "Unknown or expired session."));
        }

        relay.MarkAgentJoined();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            context.CancellationToken, relay.Teardown.Token);
        try
        {
            await Task.WhenAll(
                Task.Run(async () =>
                {
                    try
                    {
                        await foreach (var result in requestStream.ReadAllAsync(linked.Token))
                        {
                            await relay.Results.Writer.WriteAsync(ToDto(result), linked.Token);
                        }
                    }
                    finally
                    {
                        relay.Results.Writer.TryComplete();
                    }
                }, linked.Token),
                Task.Run(async () =>
                {
                    await foreach (var dto in relay.Requests.Reader.ReadAllAsync(linked.Token))
                    {
                        await responseStream.WriteAsync(ToProto(dto), linked.Token);
                    }
                }, linked.Token));
        }
        catch (OperationCanceledException) when (relay.Teardown.IsCancellationRequested)
        {
        }
        finally
        {
            relayStore.Remove(sessionToken);
            // An agent that drops off ends the console's call too; one that completes its stream
            // leaves the console to read the results still on their way.
            if (context.CancellationToken.IsCancellationRequested)
            {
                relay.Teardown.Cancel();
            }
            relay.Requests.Writer.TryComplete();
            relay.Results.Writer.TryComplete();
        }

        RelayCalls.ThrowIfExpired(relay);
    }

    [Authorize]
    public override async Task StreamFileOps(
        IAsyncStreamReader<FileOpRequest> requestStream,
        IServerStreamWriter<FileOpResult> responseStream,
        ServerCallContext context)
    {
        var sessionToken = RelayCalls.RequireHeader(context, "session-token");

        if (!relayStore.TryGet(sessionToken, out var relay))
        {
            throw new RpcException(new Status(StatusCode.NotFound, "Unknown or expired session."));
        }

        RelayCalls.RequireOwner(relay, context);
        relay.MarkConsoleJoined();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            context.CancellationToken, relay.Teardown.Token);

        try
        {
            await Task.WhenAll(
                Task.Run(async () =>
                {
                    try
                    {
                        string? lastUploadPath = null;
                        await foreach (var request in requestStream.ReadAllAsync(linked.Token))
                        {
                            var dto = ToDto(request);
                            await relay.Requests.Writer.WriteAsync(dto, linked.Token);

                            var (action, path) = dto switch
                            {
                                ListDirectoryRequestDto r => ("file.list", r.Path),
                                DownloadFileRequestDto r => ("file.download", r.Path),
                                UploadFileChunkDto r => ("file.upload", r.Path),
                                _ => ("file.unknown", string.Empty)
                            };

                            var shouldAudit = dto is not UploadFileChunkDto upload
                                || upload.Path != lastUploadPath;
                            if (dto is UploadFileChunkDto currentUpload)
                            {
                                lastUploadPath = currentUpload.Path;
                            }
                            else
                            {
                                lastUploadPath = null;
                            }

                            if (shouldAudit)
                            {
                                await auditLogger.LogAsync(
                                    OperatorContext.TenantId(context),
                                    OperatorContext.UserId(context),
                                    action,
                                    "computer",
                                    RelayCalls.ComputerGuid(relay),
                                    new { path },
                                    linked.Token);
                            }
                        }
                    }
                    finally
                    {
                        relay.Requests.Writer.TryComplete();
                    }
                }, linked.Token),
                Task.Run(async () =>
                {
                    await foreach (var dto in relay.Results.Reader.ReadAllAsync(linked.Token))
                    {
                        await responseStream.WriteAsync(ToProto(dto), linked.Token);
                    }
                }, linked.Token));
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            relayStore.Remove(sessionToken);
            relay.Teardown.Cancel();
            relay.Requests.Writer.TryComplete();
            relay.Results.Writer.TryComplete();

            await RelayCalls.LogSessionEndAsync(auditLogger, context, relay, "file_transfer");
        }

        RelayCalls.ThrowIfExpired(relay);
    }

    private static FileOpRequestDto ToDto(FileOpRequest r) => r.OpCase switch
    {
        FileOpRequest.OpOneofCase.ListDirectory => new ListDirectoryRequestDto(r.ListDirectory.Path),
        FileOpRequest.OpOneofCase.DownloadFile => new DownloadFileRequestDto(r.DownloadFile.Path),
        FileOpRequest.OpOneofCase.UploadChunk => new UploadFileChunkDto(
            r.UploadChunk.Path,
            r.UploadChunk.Data.ToByteArray(),
            r.UploadChunk.IsFinal,
            string.IsNullOrEmpty(r.UploadChunk.Sha256) ? null : r.UploadChunk.Sha256),
        _ => throw new InvalidOperationException("Empty file operation request.")
    };

    private static FileOpRequest ToProto(FileOpRequestDto dto) => dto switch
    {
        ListDirectoryRequestDto r => new FileOpRequest
        {
            ListDirectory = new ListDirectoryOp { Path = r.Path }
        },
        DownloadFileRequestDto r => new FileOpRequest
        {
            DownloadFile = new DownloadFileOp { Path = r.Path }
        },
        UploadFileChunkDto r => new FileOpRequest
        {
            UploadChunk = new UploadFileChunk
            {
                Path = r.Path,
                Data = ByteString.CopyFrom(r.Data),
                IsFinal = r.IsFinal,
                Sha256 = r.Sha256 ?? string.Empty
            }
        },
        _ => throw new InvalidOperationException("Unknown file operation request DTO.")
    };

    private static FileOpResultDto ToDto(FileOpResult r) => r.ResultCase switch
    {
        FileOpResult.ResultOneofCase.DirectoryListing => new DirectoryListingDto(
            r.DirectoryListing.Path,
            r.DirectoryListing.Entries.Select(e => new FileEntryDto(
                e.Name, e.IsDirectory, e.SizeBytes, e.ModifiedUnixMs)).ToList()),
        FileOpResult.ResultOneofCase.FileChunk => new FileChunkDto(
            r.FileChunk.Data.ToByteArray(),
            r.FileChunk.IsFinal,
            string.IsNullOrEmpty(r.FileChunk.Sha256) ? null : r.FileChunk.Sha256),
        FileOpResult.ResultOneofCase.Error => new OperationErrorDto(r.Error.Message),
        FileOpResult.ResultOneofCase.UploadAck => new UploadAckDto(r.UploadAck.Succeeded, r.UploadAck.Message),
        _ => throw new InvalidOperationException("Empty file operation result.")
    };

    private static FileOpResult ToProto(FileOpResultDto dto) => dto switch
    {
        DirectoryListingDto r => new FileOpResult
        {
            DirectoryListing = new DirectoryListing
            {
                Path = r.Path,
                Entries =
                {
                    r.Entries.Select(e => new FileEntry
                    {
                        Name = e.Name,
                        IsDirectory = e.IsDirectory,
                        SizeBytes = e.SizeBytes,
                        ModifiedUnixMs = e.ModifiedUnixMs
                    })
                }
            }
        },
        FileChunkDto r => new FileOpResult
        {
            FileChunk = new FileChunk
            {
                Data = ByteString.CopyFrom(r.Data),
                IsFinal = r.IsFinal,
                Sha256 = r.Sha256 ?? string.Empty
            }
        },
        OperationErrorDto r => new FileOpResult
        {
            Error = new OperationError { Message = r.Message }
        },
        UploadAckDto r => new FileOpResult
        {
            UploadAck = new UploadAck { Succeeded = r.Succeeded, Message = r.Message }
        },
        _ => throw new InvalidOperationException("Unknown file operation result DTO.")
    };
}
