/*
 * Bundles the server's current settings and status into one immutable record covering network,
 * security, certificates, database, backups, agents, retention, organization and environment.
 */
using System;

namespace VelriNor.Server.Application.ServerSettings;

/// <summary>
/// The enrollment token is held only in masked form; PendingCertificate and the backup, restore and
/// cleanup status fields are nullable.
/// </summary>
public sealed record ServerSettingsSnapshot(
    NetworkSettingsDto Network,
    SecuritySettingsDto Security,
    string EnrollmentTokenMasked,
    DateTimeOffset? EnrollmentTokenRotatedAt,
    CertificateDetails ActiveCertificate,
    CertificateDetails? PendingCertificate,
    DatabaseDetails Database,
    string BackupsDirectory,
    string? BackupToolsPath,
    BackupScheduleDto BackupSchedule,
    DateTimeOffset? LastBackupAt,
    string? LastBackupStatus,
    string? RestoreStatus,
    AgentSettingsDto Agents,
    RetentionSettingsDto Retention,
    DateTimeOffset? LastCleanupAt,
    string? LastCleanupSummary,
    string OrganizationName,
    EnvironmentDetails Environment);
