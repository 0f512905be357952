using System.Globalization;
using System.Text;
using VelriNor.Console.Services;
using Invariant = System.Globalization.CultureInfo;

namespace VelriNor.WebPortal.Services;

/// Builds the fleet CSVs from the data the portal already holds.
public static class FleetReport
{
    public const string Header = "Hostname,Status,OS Name,OS Version,Agent Version,Last Seen (UTC)";

    /// <summary>
    /// Resolution is one minute in UTC, so two exports within the same minute get the same name.
    /// </summary>
    public static string FileName(DateTimeOffset now) =>
        $"velrinor-computers-{now.UtcDateTime.ToString("yyyyMMdd-HHmm", Invariant.InvariantCulture)}.csv";

    public static string BuildComputersCsv(IEnumerable<ComputerRow> computers)
    {
        var csv = new StringBuilder();
        // Rows end in CRLF, as the CSV convention of RFC 4180 expects.
        csv.Append(Header).Append("\r\n");
        foreach (var computer in computers)
        {
            // A missing LastSeenAt becomes an empty cell; otherwise the "u" format gives sortable
            // UTC ending in Z.
            csv.AppendJoin(',',
                Csv(computer.Hostname),
                Csv(computer.Status),
                Csv(computer.OsName),
                Csv(computer.OsVersion),
                Csv(computer.AgentVersion),
                Csv(computer.LastSeenAt?.UtcDateTime.ToString("u", Invariant.InvariantCulture)))
                .Append("\r\n");
        }

        return csv.ToString();
    }

    internal static string Csv(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            // Null and empty both become an empty, unquoted cell.
            return string.Empty;
        }

        // Neutralise spreadsheet formula injection: spreadsheet programs
        // evaluate a cell that starts with = + - @ as code. A tab or carriage
        // return lead is stripped by some importers and becomes active once it
        // does.
        if (value[0] is '=' or '+' or '-' or '@' or '\t' or '\r')
        {
            value = "'" + value;
        }

        // Every non-empty value is quoted and inner quotes are doubled, e.g. a"b becomes "a""b".
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
