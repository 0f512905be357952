/*
 * Power, session and screen actions sent through IRemoteScreenSession.SendPowerActionAsync;
 * several come as on/off pairs.
 */
namespace VelriNor.Console.Services;

public enum PowerActionKind
{
    PowerOff,
    Reboot,
    Standby,
    Hibernate,
    LogOff,
    LockWorkstation,
    StartScreensaver,
    StopScreensaver,
    BlankScreen,
    UnblankScreen,
    ClearDesktop,
    DisableTaskManager,
    EnableTaskManager,
    Mute,
    Unmute
}
