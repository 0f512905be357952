/*
 * Immutable snapshot of the server's active runtime state.
 */
namespace VelriNor.Server.Application.ServerSettings;

/// <summary>
/// ActiveCertificate may be null; record equality compares ActivePorts by list reference, not
/// contents.
/// </summary>
public sealed record ServerRuntimeInfo(
    IReadOnlyList<int> ActivePorts,
    int ActiveServerPort,
    int ActiveWebPort,
    int ActiveWebSessionHours,
    CertificateDetails? ActiveCertificate,
    bool RunningAsService,
    string EnvironmentName,
    Guid DefaultTenantId);
