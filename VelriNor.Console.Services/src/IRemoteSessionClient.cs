/*
 * Contract that first requests a session token for a computer, then opens a screen session with
 * that token.
 */
namespace VelriNor.Console.Services;

public interface IRemoteSessionClient
{
    /// <summary>
    /// sessionType defaults to "remote_control" when omitted.
    /// </summary>
    Task<string> RequestSessionAsync(string computerId, string sessionType = "remote_control", CancellationToken ct = default);
    IRemoteScreenSession OpenSession(string sessionToken, CancellationToken ct = default);
}
