/*
 * Read-side shape of one alert; the computer and rule ids default to null when absent.
 */
namespace VelriNor.Server.Application.Alerts;

public record AlertDto(
    Guid Id,
    string Severity,
    string Message,
    string Hostname,
    DateTimeOffset TriggeredAt,
    bool Acknowledged,
    Guid? ComputerId = null,
    Guid? RuleId = null);
