/*
 * Device and policy restrictions sent through IRemoteScreenSession.SendRestrictionActionAsync;
 * each lock or disable has a matching unlock or enable.
 */
namespace VelriNor.Console.Services;

public enum RestrictionActionKind
{
    LockUsbDrives,
    UnlockUsbDrives,
    LockDvdDrive,
    UnlockDvdDrive,
    DisablePrinting,
    EnablePrinting,
    DisableCtrlAltDel,
    EnableCtrlAltDel,
    DisableUac,
    EnableUac,
    DisableSecurityNotifications,
    EnableSecurityNotifications
}
