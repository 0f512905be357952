namespace VelriNor.Server.Application.Licensing;

/// <summary>
/// Canonical host-identity values that end up on every vendor checkout request
/// regardless of caller. Resolved once at the licensing-service edge so the
/// admin Plans wizard and the /seats upgrade flow can't drift on what we claim
/// the machine is — customer info (name / UEN / address / phone) still flows
/// in from the caller since those are inputs the user picks.
/// </summary>
public sealed record LicensingHostInfo(
    string ServerVersion,
    string MachineName,
    Guid DefaultTenantId);
