using System.IO;
using System.Text.Json;

namespace VelriNor.Console.Services;

/// <summary>
/// Keeps the console's login session in
/// %LocalAppData%\VelriNor\Console\session.json.
/// Writes are serialized and atomic (temp file + move), around a cached in-memory copy.
/// </summary>
public class LocalFileSessionStore : ISessionStore
{
    private readonly object _gate = new();
    private LocalSession? _loaded;

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        VelriNor.Shared.DataFolder.Name, "Console", "session.json");

    public LocalSession? Load()
    {
        lock (_gate)
        {
            return _loaded ??= LoadFromDisk();
        }
    }

    private static LocalSession? LoadFromDisk()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var loaded = JsonSerializer.Deserialize<LocalSession>(File.ReadAllText(FilePath));
                // Incomplete file (hand-edited or interrupted write): no usable session.
                if (loaded is { Token.Length: > 0, Username.Length: > 0 }) return loaded;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Treated as signed out; the next successful login overwrites the file.
        }

        return null;
    }

    public void Save(LocalSession session)
    {
        lock (_gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(session));
            File.Move(temp, FilePath, overwrite: true);
            _loaded = session;
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            try
            {
                if (File.Exists(FilePath)) File.Delete(FilePath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Best effort; the caller treats this as fire-and-forget.
            }

            _loaded = null;
        }
    }
}
