using VelriNor.Server.Application.ServerSettings;
using VelriNor.Server.Domain;
using VelriNor.Server.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace VelriNor.Server.Infrastructure.ServerSettings;

/// <summary>
/// Deletes audit entries, chat messages and resolved alerts older than their retention windows. A
/// window of 0 days (the default) keeps everything.
/// </summary>
public sealed class DataRetentionCleaner(VelriNorDbContext db) : IDataRetentionCleaner
{
    /// <summary>
    /// Each window is applied on its own, and a value of 0 or less skips it. With 30 days, the
    /// cutoff is now minus 30 days, and a row stamped exactly at the cutoff is kept.
    /// </summary>
    public async Task<RetentionResult> CleanAsync(ServerSetting settings, DateTimeOffset now, CancellationToken ct = default)
    {
        var audit = 0;
        var chat = 0;
        var alerts = 0;
        if (settings.AuditLogRetentionDays > 0)
        {
            var cutoff = now.AddDays(-settings.AuditLogRetentionDays);
            // ExecuteDeleteAsync issues one DELETE without loading or tracking entities. If a
            // later delete fails, the earlier ones stay committed.
            audit = await db.AuditLogs.Where(a => a.OccurredAt < cutoff).ExecuteDeleteAsync(ct);
        }
        if (settings.ChatHistoryRetentionDays > 0)
        {
            var cutoff = now.AddDays(-settings.ChatHistoryRetentionDays);
            chat = await db.ChatMessages.Where(m => m.CreatedAt < cutoff).ExecuteDeleteAsync(ct);
        }
        if (settings.ResolvedAlertRetentionDays > 0)
        {
            var cutoff = now.AddDays(-settings.ResolvedAlertRetentionDays);
            // Unresolved alerts are never deleted here, however old they are.
            alerts = await db.Alerts.Where(a => a.ResolvedAt != null && a.ResolvedAt < cutoff).ExecuteDeleteAsync(ct);
        }
        return new RetentionResult(audit, chat, alerts);
    }
}
