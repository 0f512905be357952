namespace VelriNor.Console.ViewModels.Sessions;

/// <summary>Opens the session windows (remote control, voice call); the console program implements it,
/// since view models do not know views.</summary>
public interface ISessionWindows
{
    void OpenRemoteSession(string computerId, string hostname);
    void OpenVoiceCall(string computerId, string peerName);
}
