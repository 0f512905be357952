using System.IO;
using System.Text.Json;

namespace VelriNor.Console.Services;

/// <summary>
/// Startup settings in <c>%LocalAppData%\VelriNor\Console\settings.json</c> — sidebar
/// state, theme name, trusted server pins and the last entered server address.
/// The file is read once and cached in memory. Without a usable file, the server address
/// comes from <c>server-address.txt</c> beside the executable, or the built-in default.
/// Writes are atomic (temp file + move).
/// </summary>
public class ConsoleSettingsStore : IConsoleSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly object _gate = new();
    private ConsoleSettings? _loaded;

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "VelriNor", "Console", "settings.json");

    public ConsoleSettings Load()
    {
        lock (_gate)
        {
            return _loaded ??= LoadFromDisk();
        }
    }

    private static ConsoleSettings LoadFromDisk()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var loaded = JsonSerializer.Deserialize<ConsoleSettings>(File.ReadAllText(FilePath));
                if (loaded != null)
                {
                    loaded.TrustedServerPins ??= []; // tolerate files written before the field existed
                    // An empty address (hand-edited or corrupt file) breaks reconnection;
                    // repair it so the other settings survive a restart.
                    if (string.IsNullOrWhiteSpace(loaded.ServerAddress))
                        loaded.ServerAddress = ConsoleSettings.DefaultServerAddress;
                    return loaded;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Unreadable settings fall back to defaults.
        }

        return new ConsoleSettings
            { ServerAddress = InstalledDefaultServerAddress() ?? ConsoleSettings.DefaultServerAddress };
    }

    private static string? InstalledDefaultServerAddress()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "server-address.txt");
            return File.Exists(path) ? File.ReadAllText(path).Trim() is { Length: > 0 } address ? address : null : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Save(ConsoleSettings settings)
    {
        lock (_gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(settings, JsonOptions));
            File.Move(temp, FilePath, overwrite: true);
        }
    }
}
