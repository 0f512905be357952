/*
 * Wraps the server's deployment gRPC service for the console. Each method builds a client from the
 * channel provider's call invoker, sends one request and turns the protobuf reply into the plain
 * records below. Script and installer deployments both send a CreateDeploymentRequest and differ
 * only in which fields they fill. Uploads stream a file in fixed-size chunks, and only the first
 * chunk carries the file name and size.
 */
using VelriNor.Shared.Contracts.Grpc;

namespace VelriNor.Console.Services;

/// <summary>
/// Deployment and installer operations against the server's deployment service.
/// </summary>
public interface IDeploymentClient
{
    /// <summary>Runs the script on each target as a deployment of the given package type.</summary>
    Task<string> CreateDeploymentAsync(
        string name, string packageType, string script,
        IReadOnlyList<string> computerIds, CancellationToken ct = default);

    /// <summary>Deploys an uploaded installer to each target.</summary>
    Task<string> CreateInstallerDeploymentAsync(
        string name, string packageId, string? arguments,
        IReadOnlyList<string> computerIds, CancellationToken ct = default);

    /// <summary>Lists recent deployments with per-target progress.</summary>
    Task<IReadOnlyList<DeploymentSummaryData>> ListDeploymentsAsync(CancellationToken ct = default);

    /// <summary>
    /// Uploads a local artifact to the server's package store via a client-streaming RPC.
    /// <paramref name="progress"/> reports 0..1 as bytes are sent.
    /// </summary>
    Task<UploadedPackageData> UploadPackageAsync(
        string filePath, IProgress<double>? progress = null, CancellationToken ct = default);
}

/// <summary>
/// ExitCode is null when the server reported no exit code, which is kept apart from an exit code of
/// 0.
/// </summary>
public record DeploymentTargetData(
    string ComputerId, string Hostname, string Status, int? ExitCode, string Message);

/// <summary>
/// Queued, Running, Succeeded and Failed are per-status target counts. PackageFileName is null when
/// the server sent an empty name.
/// </summary>
public record DeploymentSummaryData(
    string DeploymentId, string Name, DateTimeOffset CreatedAt,
    int Queued, int Running, int Succeeded, int Failed,
    IReadOnlyList<DeploymentTargetData> Targets, string? PackageFileName);

public record UploadedPackageData(string PackageId, string FileName, long SizeBytes, string Sha256);

public class DeploymentClient : IDeploymentClient
{
    private IServerChannelProvider _channelProvider;
    /// <summary>
    /// At 256 KiB, this sets both the read buffer and the FileStream buffer, so no chunk carries
    /// more than 262,144 bytes.
    /// </summary>
    private const int ChunkSize = 256 * 1024;

    public DeploymentClient(IServerChannelProvider channelProvider)
    {
        _channelProvider = channelProvider;
    }

    public async Task<string> CreateDeploymentAsync(
        string name, string packageType, string script,
        IReadOnlyList<string> computerIds, CancellationToken ct = default)
    {
        // A new service client is built on every call rather than cached, using the invoker the
        // provider returns at that moment.
        var client = new DeploymentService.DeploymentServiceClient(_channelProvider.GetCallInvoker());

        var request = new CreateDeploymentRequest
        {
            Name = name,
            PackageType = packageType,
            Script = script,
        };
        request.ComputerIds.AddRange(computerIds);

        var response = await client.CreateDeploymentAsync(request, cancellationToken: ct);
        return response.DeploymentId;
    }

    public async Task<string> CreateInstallerDeploymentAsync(
        string name, string packageId, string? arguments,
        IReadOnlyList<string> computerIds, CancellationToken ct = default)
    {
        var client = new DeploymentService.DeploymentServiceClient(_channelProvider.GetCallInvoker());

        // PackageType and Script stay unset here. Null arguments become "" because protobuf string
        // fields reject null.
        var request = new CreateDeploymentRequest
        {
            Name = name,
            PackageId = packageId,
            Arguments = arguments ?? "",
        };
        request.ComputerIds.AddRange(computerIds);

        var response = await client.CreateDeploymentAsync(request, cancellationToken: ct);
        return response.DeploymentId;
    }

    public async Task<IReadOnlyList<DeploymentSummaryData>> ListDeploymentsAsync(
        CancellationToken ct = default)
    {
        var client = new DeploymentService.DeploymentServiceClient(_channelProvider.GetCallInvoker());

        var response = await client.ListDeploymentsAsync(new ListDeploymentsRequest(), cancellationToken: ct);

        return response.Deployments.Select(d => new DeploymentSummaryData(
            d.DeploymentId,
            d.Name,
            System.DateTimeOffset.FromUnixTimeMilliseconds(d.CreatedAtUnixMs),
            d.QueuedCount,
            d.RunningCount,
            d.SucceededCount,
            d.FailedCount,
            d.Targets.Select(t => new DeploymentTargetData(
                t.ComputerId,
                t.Hostname,
                t.Status,
                t.HasExitCode ? t.ExitCode : null,
                t.Message)).ToList(),
            string.IsNullOrEmpty(d.PackageFileName) ? null : d.PackageFileName)).ToList();
    }

    public async Task<UploadedPackageData> UploadPackageAsync(
        string filePath, IProgress<double>? progress, CancellationToken ct = default)
    {
        await using var file = new FileStream(
            filePath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: ChunkSize, useAsync: true);

        // The length is read once. It becomes the first chunk's SizeBytes and the denominator for
        // progress.
        var total = file.Length;
        var client = new DeploymentService.DeploymentServiceClient(_channelProvider.GetCallInvoker());
        using var call = client.UploadPackage(cancellationToken: ct);

        var buffer = new byte[ChunkSize];
        int read;
        long sent = 0;
        var first = true;
        // The "|| first" forces one pass, so an empty file still sends one chunk with its name and
        // size. A 600 KiB file sends chunks of 256, 256 and 88 KiB, and the next zero-byte read
        // ends the loop.
        while ((read = await file.ReadAsync(buffer, ct)) > 0 || first)
        {
            // CopyFrom copies the bytes, so the buffer can be refilled by the next read.
            var chunk = new PackageChunk { Data = Google.Protobuf.ByteString.CopyFrom(buffer, 0, read) };
            if (first)
            {
                chunk.FileName = System.IO.Path.GetFileName(filePath);
                chunk.SizeBytes = total;
                first = false;
            }

            await call.RequestStream.WriteAsync(chunk, ct);
            sent += read;
            // An empty file reports 1, which avoids dividing by zero. A 600 KiB file reports about
            // 0.43, 0.85 and then 1.0.
            progress?.Report(total == 0 ? 1 : (double)sent / total);

            // This ends the forced empty-file pass without one more read.
            if (read == 0)
                break;
        }

        // Completing the request stream tells the server no more chunks are coming. Awaiting the
        // call then yields its single reply.
        await call.RequestStream.CompleteAsync();
        var response = await call;

        return new UploadedPackageData(
            response.PackageId, response.FileName, response.SizeBytes, response.Sha256);
    }
}
