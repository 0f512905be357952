/*
 * Holds one alert's details; the computer and rule ids default to empty strings.
 */
namespace VelriNor.Console.Services;

public record AlertItemData(
    string AlertId,
    string Severity,
    string Message,
    string Hostname,
    DateTimeOffset TriggeredAt,
    bool Acknowledged,
    string ComputerId = "",
    string RuleId = "");
