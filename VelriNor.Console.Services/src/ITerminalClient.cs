/*
 * Contract that requests a terminal session token for a computer, then opens a session with it.
 */
namespace VelriNor.Console.Services;

public interface ITerminalClient
{
    Task<string> RequestSessionAsync(string computerId, CancellationToken ct = default);
    ITerminalSession OpenSession(string sessionToken, CancellationToken ct = default);
}
