/*
 * Contract that starts a voice call for a session token and returns its handle.
 */
namespace VelriNor.Console.Services;

public interface IVoiceCallClient
{
    IVoiceCall StartCall(string sessionToken, CancellationToken ct = default);
}
