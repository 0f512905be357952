/*
 * Formats elapsed times and maps alert severities to colour tone names.
 */
using System.Globalization;
using Invariant = System.Globalization.CultureInfo;

namespace VelriNor.WebPortal.Services;

public static class Format
{
    /// <summary>
    /// Whole units are truncated: 90 seconds gives 1 min ago and 7199 seconds gives 1 h ago. A
    /// future time gives a negative span and reads just now.
    /// </summary>
    public static string Ago(DateTimeOffset when, DateTimeOffset now) =>
        (now - when).TotalSeconds switch
        {
            < 60 => "just now",
            < 3600 => $"{(int)(now - when).TotalMinutes} min ago",
            < 86400 => $"{(int)(now - when).TotalHours} h ago",
            _ => $"{(int)(now - when).TotalDays} d ago",
        };

    /// Colour tone for an alert severity.
    public static string SeverityTone(string? severity) =>
        (severity ?? string.Empty).ToLowerInvariant() switch
        {
            "critical" or "error" or "high" => "danger",
            "warning" or "medium" => "warning",
            _ => "info",
        };
}
