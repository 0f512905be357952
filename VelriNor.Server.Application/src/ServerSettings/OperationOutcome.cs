/*
 * Success, message, steps taken, and two restart flags defaulting false.
 */
namespace VelriNor.Server.Application.ServerSettings;
public sealed record OperationOutcome(bool Success, string Message, IReadOnlyList<OperationStep> Steps, bool RestartRequired = false, bool RestartScheduled = false);
