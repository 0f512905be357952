/*
 * Contract for server administration: reading and updating settings, rotating the enrollment token
 * and importing a PFX certificate with its password. It also regenerates the agent setup, restarts
 * the server, and backs up, lists and restores backups.
 */
using VelriNor.Shared.Contracts.Grpc;

namespace VelriNor.Console.Services;

public interface IServerSettingsClient
{
    Task<ServerSettingsInfo> GetAsync(CancellationToken ct = default);
    /// <summary>
    /// Every operation here except GetAsync and ListBackupsAsync returns a ServerOperationResult.
    /// </summary>
    Task<ServerOperationResult> UpdateAsync(UpdateServerSettingsRequest request, CancellationToken ct = default);
    Task<ServerOperationResult> RotateEnrollmentTokenAsync(CancellationToken ct = default);
    Task<ServerOperationResult> ImportCertificateAsync(byte[] pfx, string password, CancellationToken ct = default);
    Task<ServerOperationResult> RegenerateAgentSetupAsync(CancellationToken ct = default);
    Task<ServerOperationResult> RestartAsync(CancellationToken ct = default);
    Task<ServerOperationResult> BackupNowAsync(CancellationToken ct = default);
    Task<IReadOnlyList<BackupFile>> ListBackupsAsync(CancellationToken ct = default);
    Task<ServerOperationResult> RestoreAsync(string fileName, CancellationToken ct = default);
}
