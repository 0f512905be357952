/*
 * Binds the console to the server-settings gRPC service. Each method builds a request, sends it
 * through a client made fresh for that call, and returns the server's reply unchanged. Update,
 * enrollment-token rotation, certificate import, agent-setup regeneration and backup each get a
 * ten-minute deadline. Get, restart, list and restore are bounded only by the caller's
 * cancellation token.
 */
namespace VelriNor.Console.Services;

using VelriNor.Shared.Contracts.Grpc;

using Google.Protobuf;

using Grpc.Core;
using Grpc.Net.Client;

/// <summary>
/// Console-side binding of the server-settings gRPC surface
/// (ServerSettingsService) — drives the Server Settings page and rides the
/// shared channel.
/// </summary>
public class ServerSettingsClient : IServerSettingsClient
{
    // Backups, restores and the certificate swap are bounded by the server's
    // own work, so they get a long deadline.
    private static readonly TimeSpan LongOperation = TimeSpan.FromMinutes(10);

    private readonly IServerChannelProvider channelProvider;

    public ServerSettingsClient(IServerChannelProvider channelProvider)
    {
        this.channelProvider = channelProvider;
    }

    /// <summary>
    /// A new generated client is built on every call from whatever invoker the provider returns at
    /// that moment, so no client instance is shared between calls.
    /// </summary>
    private ServerSettingsService.ServerSettingsServiceClient Client()
        => new(this.channelProvider.GetCallInvoker());

    /// <summary>
    /// The deadline is fixed when the call starts. For example, a call started at 09:00 UTC must
    /// finish by 09:10 UTC, or it fails with DeadlineExceeded.
    /// </summary>
    private static DateTime Deadline()
        => DateTime.UtcNow.Add(LongOperation);

    /// <inheritdoc/>
    public async Task<ServerSettingsInfo> GetAsync(CancellationToken ct = default)
    {
        var response = await this.Client().GetServerSettingsAsync(
            new GetServerSettingsRequest(),
            cancellationToken: ct);
        return response;
    }

    /// <inheritdoc/>
    public async Task<ServerOperationResult> UpdateAsync(
        UpdateServerSettingsRequest request,
        CancellationToken ct = default)
    {
        var response = await this.Client().UpdateServerSettingsAsync(
            request,
            deadline: Deadline(),
            cancellationToken: ct);
        return response;
    }

    /// <inheritdoc/>
    public async Task<ServerOperationResult> RotateEnrollmentTokenAsync(
        CancellationToken ct = default)
    {
        // Confirm is always set to true here, so the console never sends an unconfirmed rotation
        // request.
        var response = await this.Client().RotateEnrollmentTokenAsync(
            new RotateEnrollmentTokenRequest { Confirm = true },
            deadline: Deadline(),
            cancellationToken: ct);
        return response;
    }

    /// <inheritdoc/>
    public async Task<ServerOperationResult> ImportCertificateAsync(
        byte[] pfx,
        string password,
        CancellationToken ct = default)
    {
        // ByteString.CopyFrom copies the bytes, so changing the caller's array afterwards does not
        // affect the request. A null password is sent as an empty string, because protobuf string
        // fields reject null. ConfirmAgentsRepin is always true.
        var response = await this.Client().ImportServerCertificateAsync(
            new ImportServerCertificateRequest
            {
                Pfx = ByteString.CopyFrom(pfx),
                Password = password ?? string.Empty,
                ConfirmAgentsRepin = true
            },
            deadline: Deadline(),
            cancellationToken: ct);
        return response;
    }

    /// <inheritdoc/>
    public async Task<ServerOperationResult> RegenerateAgentSetupAsync(
        CancellationToken ct = default)
    {
        var response = await this.Client().RegenerateAgentSetupAsync(
            new RegenerateAgentSetupRequest(),
            deadline: Deadline(),
            cancellationToken: ct);
        return response;
    }

    /// <inheritdoc/>
    public async Task<ServerOperationResult> RestartAsync(
        CancellationToken ct = default)
    {
        // There is no deadline here; the call ends only when the server answers or the token is
        // cancelled.
        var response = await this.Client().RestartServerAsync(
            new RestartServerRequest { Confirm = true },
            cancellationToken: ct);
        return response;
    }

    /// <inheritdoc/>
    public async Task<ServerOperationResult> BackupNowAsync(
        CancellationToken ct = default)
    {
        var response = await this.Client().BackupDatabaseAsync(
            new BackupDatabaseRequest(),
            deadline: Deadline(),
            cancellationToken: ct);
        return response;
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<BackupFile>> ListBackupsAsync(
        CancellationToken ct = default)
    {
        var response = await this.Client().ListBackupsAsync(
            new ListBackupsRequest(),
            cancellationToken: ct);
        // The repeated field is returned directly, since it already implements IReadOnlyList. An
        // empty backup list comes back as an empty list, not null.
        return response.Backups;
    }

    /// <inheritdoc/>
    public async Task<ServerOperationResult> RestoreAsync(
        string fileName,
        CancellationToken ct = default)
    {
        // Restore passes the caller's file name as given and always sets Confirm, with no
        // deadline.
        var response = await this.Client().RestoreDatabaseAsync(
            new RestoreDatabaseRequest { FileName = fileName, Confirm = true },
            cancellationToken: ct);
        return response;
    }
}
