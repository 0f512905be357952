using VelriNor.Console.Services;

namespace VelriNor.WebPortal.Services.Fleet
{
    /// <summary>The Monitoring page's alert list: the table's rows — unacknowledged first,
    /// newest within each tier — and the held list after an acknowledgement.</summary>
    public static class MonitoringAlerts
    {
        /// <summary>The rows to show, active alerts first, newest within each tier — matching
        /// the Console's sort, so the same list does not reorder between the two clients as an
        /// alert is acknowledged.</summary>
        public static IReadOnlyList<AlertItemData> Visible(IEnumerable<AlertItemData> alerts, bool showAcknowledged) =>
            alerts.Where(a => showAcknowledged || !a.Acknowledged)
                  .OrderBy(a => a.Acknowledged)
                  .ThenByDescending(a => a.TriggeredAt)
                  .ToList();

        /// <summary>One alert flipped to acknowledged in the held list, or the list unchanged
        /// when the id is not in it.</summary>
        public static IReadOnlyList<AlertItemData> MarkAcknowledged(IEnumerable<AlertItemData> alerts, string alertId) =>
            alerts.Select(a => a.AlertId == alertId ? a with { Acknowledged = true } : a).ToList();
    }
}
