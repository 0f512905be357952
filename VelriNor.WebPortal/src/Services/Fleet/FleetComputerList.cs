using VelriNor.Console.Services;

namespace VelriNor.WebPortal.Services.Fleet
{
    /// <summary>
    /// The fleet list as the portal holds it: one row per computer, updated in place as the
    /// server's push stream delivers them. A plain class, not a component member, so
    /// filtering and counting are testable without a render tree.
    /// </summary>
    public sealed class FleetComputerList
    {
        private readonly Dictionary<string, ComputerRow> _rows = new(StringComparer.Ordinal);

        public int TotalCount => _rows.Count;

        /// <summary>How many are online — the dashboard's fleet-summary figure, and the
        /// Computers page's "Online only" filter's counter.</summary>
        public int OnlineCount => _rows.Values.Count(IsOnline);

        /// <summary>Replaces the list with a full inventory, as the server sends on (re)connect
        /// and on a manual refresh.</summary>
        public void Reset(IEnumerable<ComputerRow> rows)
        {
            _rows.Clear();
            foreach (ComputerRow row in rows)
            {
                _rows[row.ComputerId] = row;
            }
        }

        /// <summary>Applies one pushed row — an insert or an update — to the held list; both
        /// are the same operation here.</summary>
        public void Apply(ComputerRow row)
        {
            _rows[row.ComputerId] = row;
        }

        /// <summary>A row by computer id, or <c>null</c> once it has left the list — the inspector
        /// keeps its computer id across list refreshes and resolves the row here, so a deleted
        /// computer closes the inspector instead of showing stale data.</summary>
        public ComputerRow? Find(string? computerId) =>
            computerId is not null && _rows.TryGetValue(computerId, out ComputerRow? row) ? row : null;

        /// <summary>
        /// The rows to show for a search string and the "Online only" toggle, alphabetical by
        /// hostname — ordinal-ignore-case, so the Console's two clients order the list the same
        /// way. Matching is the Console's too:
        /// hostname, IP address, or the OS description, case-insensitively.
        /// </summary>
        public IReadOnlyList<ComputerRow> Filter(string? query, bool onlineOnly)
        {
            string q = (query ?? string.Empty).Trim();

            return _rows.Values
                .Where(r => (!onlineOnly || IsOnline(r)) && Matches(r, q))
                .OrderBy(r => r.Hostname, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        public static bool IsOnline(ComputerRow row) =>
            string.Equals(row.Status, "online", StringComparison.OrdinalIgnoreCase);

        /// <summary>"OS name + version", or the em-dash the Console's Operating System column
        /// shows when a computer has never reported one.</summary>
        public static string OsDescription(ComputerRow row) =>
            string.IsNullOrWhiteSpace(row.OsName) ? "—" : (row.OsName + " " + row.OsVersion).Trim();

        private static bool Matches(ComputerRow r, string q) =>
            q.Length == 0
            || r.Hostname.Contains(q, StringComparison.OrdinalIgnoreCase)
            || r.IpAddress.Contains(q, StringComparison.OrdinalIgnoreCase)
            || OsDescription(r).Contains(q, StringComparison.OrdinalIgnoreCase);
    }
}
