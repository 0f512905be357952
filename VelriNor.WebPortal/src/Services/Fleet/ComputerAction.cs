/*
 * Lists five machine commands; default(ComputerAction) is Lock, since Lock has value 0.
 */
namespace VelriNor.WebPortal.Services.Fleet;

public enum ComputerAction { Lock, Restart, ShutDown, BlockUsb, AllowUsb }
