/*
 * Per-category counts of deleted records, with a readable summary sentence.
 */
namespace VelriNor.Server.Application.ServerSettings;

public sealed record RetentionResult(int AuditLogsDeleted, int ChatMessagesDeleted, int AlertsDeleted)
{
    /// <summary>
    /// Each count pluralizes separately; for example, 1, 0, 2 reads "1 audit log entry, 0 chat
    /// messages, 2 resolved alerts."
    /// </summary>
    public string Summary => $"Deleted {AuditLogsDeleted} audit log entr{(AuditLogsDeleted == 1 ? "y" : "ies")}, " +
                             $"{ChatMessagesDeleted} chat message{(ChatMessagesDeleted == 1 ? "" : "s")}, " +
                             $"{AlertsDeleted} resolved alert{(AlertsDeleted == 1 ? "" : "s")}.";
}
