/*
 * Provides toolbar glyph paths as const strings that markup can reference by name. As with any C#
 * const, each value is inlined into the callers that use it.
 */
namespace VelriNor.WebPortal.Services;

/// <summary>Outline SVG path data for the remote-control toolbar glyphs (24×24 viewBox).</summary>
public static class RemoteIcons
{
    public const string Folder = "M4 5a2 2 0 0 1 2-2h4l2 2h6a2 2 0 0 1 2 2v9a2 2 0 0 1-2 2H6a2 2 0 0 1-2-2z";
    public const string File = "M14 3v4a1 1 0 0 0 1 1h4M6 21a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h8l5 5v11a2 2 0 0 1-2 2z";
    /// <summary>
    /// Starts with a lowercase m, which SVG treats as absolute when it is the first command of a
    /// path, so drawing begins at 6,9.
    /// </summary>
    public const string Terminal = "m6 9l3 3l-3 3M13 15h5M4 4h16a1 1 0 0 1 1 1v14a1 1 0 0 1-1 1H4a1 1 0 0 1-1-1V5a1 1 0 0 1 1-1";
    public const string Upload = "M12 15V4m0 0L7.5 8.5M12 4l4.5 4.5M5 20h14";
    public const string ArrowUp = "M12 19V5m0 0l-6 6m6-6l6 6";
    public const string Keyboard = "M3 6h18a1 1 0 0 1 1 1v10a1 1 0 0 1-1 1H3a1 1 0 0 1-1-1V7a1 1 0 0 1 1-1M6 10h.01M10 10h.01M14 10h.01M18 10h.01M6 14h12";
    public const string Controls = "M4 10a2 2 0 1 0 4 0a2 2 0 0 0-4 0m2-6v4m0 4v8m4-4a2 2 0 1 0 4 0a2 2 0 0 0-4 0m2-12v10m0 4v2m4-13a2 2 0 1 0 4 0a2 2 0 0 0-4 0m2-3v1m0 4v11";
    /// <summary>
    /// One open polyline with no z, so it shows only as a stroke; a fill would join its last point
    /// back to its first.
    /// </summary>
    public const string Processes = "M3 12h4l3 8l4-16l3 8h4";
    public const string Maximize = "M4 8V6a2 2 0 0 1 2-2h2M4 16v2a2 2 0 0 0 2 2h2m8-16h2a2 2 0 0 1 2 2v2m-4 12h2a2 2 0 0 0 2-2v-2";
    public const string Minimize = "M15 19v-2a2 2 0 0 1 2-2h2M15 5v2a2 2 0 0 0 2 2h2M5 15h2a2 2 0 0 1 2 2v2M5 9h2a2 2 0 0 0 2-2V5";
    public const string Disconnect = "M7 12h14l-3-3m0 6l3-3M14 8V6a2 2 0 0 0-2-2H5a2 2 0 0 0-2 2v12a2 2 0 0 0 2 2h7a2 2 0 0 0 2-2v-2";
    /// <summary>
    /// Each pair of 3-radius arcs forms a semicircle, one capping the top and one the bottom of the
    /// capsule.
    /// </summary>
    public const string Mic = "M9 5a3 3 0 0 1 3-3a3 3 0 0 1 3 3v5a3 3 0 0 1-3 3a3 3 0 0 1-3-3zM5 10a7 7 0 0 0 14 0M8 21h8m-4-4v4";
    /// <summary>
    /// Opens with the corner-to-corner diagonal m3 3l18 18 as its own subpath, drawn before the
    /// rest of the glyph.
    /// </summary>
    public const string MicOff = "m3 3l18 18M9 5a3 3 0 0 1 6 0v5a3 3 0 0 1-.13.874m-2 2A3 3 0 0 1 9 10.002v-1M5 10a7 7 0 0 0 10.846 5.85m2-2A7 7 0 0 0 19 10M8 21h8m-4-4v4";
    public const string PhoneOff = "m3 21l18-18M5.831 14.161A15.946 15.946 0 0 1 3 6a2 2 0 0 1 2-2h4l2 5l-2.5 1.5c.108.22.223.435.345.645m1.751 2.277c.843.84 1.822 1.544 2.904 2.078l1.5-2.5l5 2v4a2 2 0 0 1-2 2a15.963 15.963 0 0 1-10.344-4.657";
}
