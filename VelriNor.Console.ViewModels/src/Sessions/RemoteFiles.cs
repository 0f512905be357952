using System.Globalization;

namespace VelriNor.Console.ViewModels.Sessions;

/// <summary>
/// Path helpers for browsing a managed PC's disk, and a readable file size. The empty path is
/// "This PC", the list of drives.
/// </summary>
public static class RemoteFiles
{
    /// <summary>The folder above <paramref name="path"/>; a drive's parent is "This PC" (empty).</summary>
    public static string Parent(string path)
    {
        if (string.IsNullOrEmpty(path))
            return string.Empty;

        var separator = Separator(path);
        var trimmed = path.TrimEnd('\\', '/');
        if (trimmed.Length == 0 || IsDrive(trimmed))
            return string.Empty;

        var cut = trimmed.LastIndexOfAny(['\\', '/']);
        if (cut < 0)
            return string.Empty;

        var parent = trimmed[..cut];
        return parent.Length == 0 || IsDrive(parent) ? parent + separator : parent;
    }

    /// <summary>The path of <paramref name="name"/> inside <paramref name="directory"/>.</summary>
    public static string Combine(string directory, string name)
    {
        if (string.IsNullOrEmpty(directory))
            return IsDrive(name) ? name + "\\" : name;

        var separator = Separator(directory);
        return directory.EndsWith('\\') || directory.EndsWith('/')
            ? directory + name
            : directory + separator + name;
    }

    /// <summary>A size such as "512 B", "1.5 KB" or "12 MB".</summary>
    public static string Size(long bytes)
    {
        string[] units = ["KB", "MB", "GB", "TB"];
        if (bytes < 1024)
            return bytes.ToString(CultureInfo.InvariantCulture) + " B";

        double value = bytes;
        var unit = -1;
        while (value >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        return value.ToString(value < 10 ? "0.#" : "0", CultureInfo.InvariantCulture) + " " + units[unit];
    }

    private static char Separator(string path) => path.Contains('\\') || IsDrive(path.TrimEnd('\\', '/')) ? '\\' : '/';

    private static bool IsDrive(string path) => path.Length == 2 && char.IsLetter(path[0]) && path[1] == ':';
}
