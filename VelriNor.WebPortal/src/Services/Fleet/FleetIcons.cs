/*
 * Supplies path strings for the fleet views, each meant for the d attribute of an SVG path
 * element. Because they are const, the C# compiler copies each value into every caller, so an edit
 * reaches another assembly only after that assembly is rebuilt.
 */
namespace VelriNor.WebPortal.Services.Fleet;

/// <summary>Outline SVG path data for the Fleet Management glyphs (24×24 viewBox).</summary>
public static class FleetIcons
{
    public const string Grid = "M4 4h6v6H4zm10 0h6v6h-6zM4 14h6v6H4zm10 0h6v6h-6z";
    public const string List = "M9 6h11M9 12h11M9 18h11M5 6v.01M5 12v.01M5 18v.01";
    public const string Message = "M8 9h8m-8 4h6m4-9a3 3 0 0 1 3 3v8a3 3 0 0 1-3 3h-5l-5 3v-3H6a3 3 0 0 1-3-3V7a3 3 0 0 1 3-3z";
    public const string Power = "M7 6a7.75 7.75 0 1 0 10 0M12 4v8";
    public const string Restart = "M19.95 11a8 8 0 1 0-.5 4m.5 5v-5h-5";
    /// <summary>
    /// Each small circle here is drawn as two half arcs, because an SVG arc whose end point equals
    /// its start point draws nothing.
    /// </summary>
    public const string Usb = "M10 19a2 2 0 1 0 4 0a2 2 0 1 0-4 0m2-2V5.5M7 10v3l5 3m0-1.5l5-3V9m-7-3.5h4L12 3zM15 9h4V5h-4zM6 10a1 1 0 1 0 2 0a1 1 0 1 0-2 0";
    public const string Download = "M4 17v2a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2v-2M7 11l5 5l5-5M12 4v12";
    public const string ArrowLeft = "M5 12h14M5 12l6 6m-6-6l6-6";
    public const string Cpu = "M5 6a1 1 0 0 1 1-1h12a1 1 0 0 1 1 1v12a1 1 0 0 1-1 1H6a1 1 0 0 1-1-1zm4 3h6v6H9zm-6 1h2m-2 4h2m5-11v2m4-2v2m7 5h-2m2 4h-2m-5 7v-2m-4 2v-2";
    public const string Memory = "M3 7h18v10H3zm4 0v10m5-10v10m5-10v10";
    public const string Storage = "M4 6a8 3 0 1 0 16 0A8 3 0 1 0 4 6m0 0v6a8 3 0 0 0 16 0V6M4 12v6a8 3 0 0 0 16 0v-6";
    public const string Gpu = "M3 6h18v12H3zm4 12v3m10-3v3M8 12a2 2 0 1 0 4 0a2 2 0 1 0-4 0";
}
