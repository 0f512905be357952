/*
 * Holds the SVG path data for the ops pages' icons and picks one for each alert metric code.
 * ForMetric maps cpu_pct, ram_pct and disk_free_pct to the shared Cpu, Memory and Storage
 * constants. It maps agent_offline to its own inline path. Any other code, including an empty one,
 * gets a fallback path. These codes are the same ones the policy templates use.
 */
namespace VelriNor.WebPortal.Services;

/// <summary>SVG path data for the ops pages — kept beside the services, shared by the markup.</summary>
public static class OpsIcons
{
    /// <summary>
    /// Each constant is raw path data for the d attribute of an SVG path element, and the markup
    /// uses it unchanged.
    /// </summary>
    public const string Cpu = "M7 7h10v10H7zM10 10h4v4h-4zM9 3v4M15 3v4M9 17v4M15 17v4M3 9h4M3 15h4M17 9h4M17 15h4";
    public const string Memory = "M3 7h18v8H3zM7 15v3M11 15v3M15 15v3M19 15v3M7 10v2M11 10v2M15 10v2";
    public const string Storage = "M4 6a8 3 0 1 0 16 0a8 3 0 1 0 -16 0M4 6v6c0 1.7 3.6 3 8 3s8-1.3 8-3V6M4 12v6c0 1.7 3.6 3 8 3s8-1.3 8-3v-6";
    /// <summary>
    /// Download through ArrowLeft are never returned by ForMetric; only the page markup refers to
    /// them.
    /// </summary>
    public const string Download = "M12 4v11m0 0l-4.5-4.5M12 15l4.5-4.5M5 20h14";
    public const string Call = "M5 4h4l2 5l-2.5 1.5a11 11 0 0 0 5 5l1.5 -2.5l5 2v4a2 2 0 0 1 -2 2a16 16 0 0 1 -15 -15a2 2 0 0 1 2 -2";
    public const string Send = "M10 14l11-11m-11 11l3.5 7c.3.6 1.2.6 1.4-.1l4.6-16.4c.2-.7-.5-1.4-1.2-1.2L2 8.1c-.7.2-.7 1.1-.1 1.4z";
    public const string Delete = "M4 7h16M10 11v6m4-6v6M6 7l1 12a2 2 0 0 0 2 2h6a2 2 0 0 0 2-2l1-12M9 7V4a1 1 0 0 1 1-1h4a1 1 0 0 1 1 1v3";
    public const string Edit = "M4 20h4L18.5 9.5a2.828 2.828 0 1 0-4-4L4 16zm9.5-13.5l4 4";
    public const string Plus = "M12 5v14m-7-7h14";
    public const string ArrowLeft = "M5 12h14M5 12l6 6M5 12l6-6";

    /// <summary>The icon for a metric.</summary>
    public static string ForMetric(string metric) => metric switch
    {
        "cpu_pct" => Cpu,
        "ram_pct" => Memory,
        "disk_free_pct" => Storage,
        "agent_offline" => "M12 18h.01m-2.838-2.828a4 4 0 0 1 5.656 0m-8.485-2.829a7.96 7.96 0 0 1 3.864-2.14m4.163.155a8 8 0 0 1 3.287 2M3.515 9.515A12 12 0 0 1 7.059 7.06m3.101-.92a12 12 0 0 1 10.325 3.374M3 3l18 18",
        _ => "M11.46 20.846A12 12 0 0 1 3.5 6A12 12 0 0 0 12 3a12 12 0 0 0 8.5 3a12 12 0 0 1-.09 7.06M15 19l2 2l4-4",
    };
}
