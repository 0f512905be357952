using VelriNor.Console.Services;

namespace VelriNor.WebPortal.Remote;

/// <summary>The remote toolbar's power actions and restriction switches.</summary>
public static class RemoteActions
{
    /// <summary>
    /// Each power action paired with the label shown for it in the toolbar.
    /// </summary>
    public static IReadOnlyList<(PowerActionKind Action, string Label)> Power { get; } =
    [
        (PowerActionKind.LockWorkstation, "Lock"),
        (PowerActionKind.LogOff, "Sign out user"),
        (PowerActionKind.Reboot, "Restart"),
        (PowerActionKind.PowerOff, "Shut down"),
        (PowerActionKind.Standby, "Sleep"),
        (PowerActionKind.Hibernate, "Hibernate"),
        (PowerActionKind.BlankScreen, "Blank screen"),
        (PowerActionKind.UnblankScreen, "Unblank screen"),
        (PowerActionKind.StartScreensaver, "Start screensaver"),
        (PowerActionKind.StopScreensaver, "Stop screensaver"),
        (PowerActionKind.ClearDesktop, "Show desktop"),
        (PowerActionKind.DisableTaskManager, "Disable Task Manager"),
        (PowerActionKind.EnableTaskManager, "Enable Task Manager"),
        (PowerActionKind.Mute, "Mute sound"),
        (PowerActionKind.Unmute, "Unmute sound"),
    ];

    /// <summary>
    /// One switch per row. Off is the action that restricts (lock or disable) and On the one that
    /// lifts it, so "off" means the feature is blocked.
    /// </summary>
    public static IReadOnlyList<(string Label, RestrictionActionKind Off, RestrictionActionKind On)> Restrictions { get; } =
    [
        ("USB drives", RestrictionActionKind.LockUsbDrives, RestrictionActionKind.UnlockUsbDrives),
        ("DVD drive", RestrictionActionKind.LockDvdDrive, RestrictionActionKind.UnlockDvdDrive),
        ("Printing", RestrictionActionKind.DisablePrinting, RestrictionActionKind.EnablePrinting),
        ("Ctrl+Alt+Del", RestrictionActionKind.DisableCtrlAltDel, RestrictionActionKind.EnableCtrlAltDel),
        ("User Account Control", RestrictionActionKind.DisableUac, RestrictionActionKind.EnableUac),
        ("Security notifications", RestrictionActionKind.DisableSecurityNotifications, RestrictionActionKind.EnableSecurityNotifications),
    ];

    /// <summary>Whether the action interrupts the person at the computer (asked to confirm first).</summary>
    public static bool IsDisruptive(PowerActionKind action) => action is
        PowerActionKind.PowerOff or PowerActionKind.Reboot or PowerActionKind.LogOff
        or PowerActionKind.Standby or PowerActionKind.Hibernate;
}
