namespace VelriNor.Console.ViewModels.Pages;

/// <summary>An action the bulk bar sends to every selected computer; the bar's button Tags spell these names.</summary>
public enum BulkAction { Lock, Restart, ShutDown, BlockUsb, AllowUsb }
