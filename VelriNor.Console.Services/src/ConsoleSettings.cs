/*
 * Mutable settings object whose defaults give a new instance the local server address, the dark
 * theme, an uncollapsed sidebar and no pins.
 */
namespace VelriNor.Console.Services;

/// <summary>The console's startup settings as stored in settings.json.</summary>
public class ConsoleSettings
{
    public const string DefaultServerAddress = "https://localhost:5295";

    public bool SidebarCollapsed { get; set; }

    public string ServerAddress { get; set; } = DefaultServerAddress;

    public List<string> TrustedServerPins { get; set; } = new();

    public string Theme { get; set; } = "Dark";
}
