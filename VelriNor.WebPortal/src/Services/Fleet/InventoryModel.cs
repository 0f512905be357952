using System.Globalization;
using System.Text;
using VelriNor.Console.Services;

namespace VelriNor.WebPortal.Services.Fleet
{
    /// <summary>
    /// One computer's inventory as the portal shows it: the reported hardware formatted for
    /// display ("—" where the agent reported nothing), the disk rows and the software list.
    /// </summary>
    public sealed class InventoryModel
    {
        public const string Unknown = "—";

        /// <summary>
        /// Every text field falls back to Unknown, so the page never shows an empty cell or a null.
        /// </summary>
        public InventoryModel(ComputerDetailData detail)
        {
            Summary = detail.Summary;
            OperatingSystem = FleetComputerList.OsDescription(detail.Summary);
            IpAddress = OrUnknown(detail.Summary.IpAddress);
            AgentVersion = OrUnknown(detail.Summary.AgentVersion);
            CpuModel = OrUnknown(detail.CpuModel);
            // Zero or negative counts read as Unknown; exactly 1 takes the singular, so 1 gives "1
            // core" and 8 gives "8 cores".
            CpuCores = detail.CpuCores > 0
                ? detail.CpuCores + (detail.CpuCores == 1 ? " core" : " cores")
                : Unknown;
            // RAM arrives in megabytes, so 16384 MB becomes 16 and is shown as "16 GB".
            RamTotal = detail.RamTotalMb > 0 ? Gigabytes(detail.RamTotalMb / 1024.0) : Unknown;
            Gpu = OrUnknown(detail.Gpu);

            // Each disk keeps the agent's order and name.
            Disks = detail.Disks
                .Select(d => new InventoryDisk(
                    d.Name,
                    d.SizeGb > 0 ? Gigabytes(d.SizeGb) : Unknown,
                    Gigabytes(d.FreeGb) + " free",
                    d.SizeGb > 0 ? Math.Clamp((d.SizeGb - d.FreeGb) / d.SizeGb * 100, 0, 100) : 0))
                .ToList();

            // Negative sizes count as zero, so one bad row cannot shrink the totals.
            var size = detail.Disks.Sum(d => Math.Max(d.SizeGb, 0));
            var free = detail.Disks.Sum(d => Math.Max(d.FreeGb, 0));
            StorageTotal = size > 0 ? Gigabytes(size) : Unknown;
            StorageFree = size > 0 ? Gigabytes(free) + " free" : Unknown;
            StorageUsedPct = size > 0 ? Math.Clamp((size - free) / size * 100, 0, 100) : 0;

            // The list is sorted ignoring case, so "adobe" and "Zoom" sort by letter rather than
            // by case.
            Software = detail.Software
                .Select(s => new InventorySoftware(
                    s.Name, OrUnknown(s.Version), OrUnknown(s.Publisher), InstalledDate(s.InstalledDate)))
                .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        public ComputerRow Summary { get; }
        public string OperatingSystem { get; }
        public string IpAddress { get; }
        public string AgentVersion { get; }
        public string CpuModel { get; }
        public string CpuCores { get; }
        public string RamTotal { get; }
        public string StorageTotal { get; }
        public string StorageFree { get; }
        public double StorageUsedPct { get; }
        public string Gpu { get; }
        public IReadOnlyList<InventoryDisk> Disks { get; }
        public IReadOnlyList<InventorySoftware> Software { get; }

        /// <summary>The applications whose name, publisher or version contains the query.</summary>
        public IReadOnlyList<InventorySoftware> FilterSoftware(string? query)
        {
            // A null or all-blank query returns the whole list rather than an empty one.
            var q = (query ?? string.Empty).Trim();
            return q.Length == 0
                ? Software
                : Software.Where(s => s.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                                      || s.Publisher.Contains(q, StringComparison.OrdinalIgnoreCase)
                                      || s.Version.Contains(q, StringComparison.OrdinalIgnoreCase))
                    .ToList();
        }

        public static string CsvFileName(string hostname)
        {
            // Only letters, digits, '-', '_' and '.' are kept, so "pc 01/a" gives
            // "pc_01_a-software.csv". An empty hostname falls back to "computer".
            var safe = new string(hostname.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' or '.' ? c : '_').ToArray());
            return (safe.Length == 0 ? "computer" : safe) + "-software.csv";
        }

        /// <summary>The software list as CSV, cells neutralised as <see cref="FleetReport"/> does.</summary>
        public static string BuildSoftwareCsv(IEnumerable<InventorySoftware> rows)
        {
            var csv = new StringBuilder("Name,Version,Publisher,Installed\r\n");
            foreach (var row in rows)
            {
                // The display dash goes to the CSV as null, so the file does not carry a
                // placeholder as if the agent had reported it.
                csv.AppendJoin(',',
                        FleetReport.Csv(row.Name),
                        FleetReport.Csv(row.Version == Unknown ? null : row.Version),
                        FleetReport.Csv(row.Publisher == Unknown ? null : row.Publisher),
                        FleetReport.Csv(row.Installed == Unknown ? null : row.Installed))
                    .Append("\r\n");
            }

            return csv.ToString();
        }

        private static string OrUnknown(string? value) => string.IsNullOrWhiteSpace(value) ? Unknown : value.Trim();

        /// <summary>
        /// The invariant culture keeps '.' as the decimal point whatever the server's locale. 1536
        /// gives "1.5 TB", 7.4 gives "7.4 GB" and 250.6 gives "251 GB".
        /// </summary>
        private static string Gigabytes(double gb) => gb >= 1024
            ? (gb / 1024).ToString("0.#", CultureInfo.InvariantCulture) + " TB"
            : gb.ToString(gb < 10 ? "0.#" : "0", CultureInfo.InvariantCulture) + " GB";

        /// <summary>Windows reports install dates as yyyyMMdd; shown as yyyy-MM-dd.</summary>
        private static string InstalledDate(string? value) =>
            DateTime.TryParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : OrUnknown(value);
    }
}
