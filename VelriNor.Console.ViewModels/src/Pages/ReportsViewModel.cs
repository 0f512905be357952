using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using VelriNor.Console.Services;

namespace VelriNor.Console.ViewModels.Pages;

/// <summary>The fleet export: every managed computer as CSV (the view saves it and reports in <see cref="StatusText"/>).</summary>
public partial class ReportsViewModel(IComputerDirectoryClient directory) : PageViewModel
{
    public const string Header = "Hostname,Status,OS Name,OS Version,Agent Version,Last Seen (UTC)";

    [ObservableProperty] private string? _statusText;

    public async Task<string> BuildComputersCsvAsync()
    {
        var csv = new StringBuilder(Header).Append("\r\n");
        foreach (var computer in await directory.ListComputersAsync())
        {
            csv.AppendJoin(',',
                    Cell(computer.Hostname),
                    Cell(computer.Status),
                    Cell(computer.OsName),
                    Cell(computer.OsVersion),
                    Cell(computer.AgentVersion),
                    Cell(computer.LastSeenAt?.UtcDateTime.ToString("u", CultureInfo.InvariantCulture)))
                .Append("\r\n");
        }

        return csv.ToString();
    }

    /// <summary>A quoted CSV cell; a lead that spreadsheets run as a formula (= + - @, tab, CR) is defused with an apostrophe.</summary>
    internal static string Cell(string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        if (value[0] is '=' or '+' or '-' or '@' or '\t' or '\r') value = "'" + value;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
