using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelriNor.Server.Infrastructure.ServerSettings;

/// <summary>
/// Reads and edits an appsettings-style JSON file by configuration key ("Section:Key"). Keys match
/// sections case-insensitively, as .NET configuration does. Writes go to a temporary file that then
/// replaces the original, so the host's reload never sees a half-written file.
/// </summary>
public static class JsonSettingsFile
{
    private static readonly JsonDocumentOptions ReadOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    /// <summary>The file's root object; an empty one when the file is absent or empty.</summary>
    public static JsonObject Read(string path)
    {
        if (!File.Exists(path))
            return new JsonObject();
        var text = File.ReadAllText(path);
        return string.IsNullOrWhiteSpace(text)
            ? new JsonObject()
            : JsonNode.Parse(text, documentOptions: ReadOptions) as JsonObject ?? new JsonObject();
    }

    /// <summary>The value at a key as configuration would read it, or null when absent.</summary>
    public static string? GetValue(JsonObject document, string key)
    {
        JsonNode? node = document;
        foreach (var segment in key.Split(':'))
        {
            node = node is JsonObject obj ? Find(obj, segment) : null;
            if (node is null)
                return null;
        }
        return node switch
        {
            JsonValue value when value.GetValueKind() == JsonValueKind.String => value.GetValue<string>(),
            JsonValue value when value.GetValueKind() == JsonValueKind.Null => null,
            JsonValue value => value.ToJsonString(),
            _ => null,
        };
    }

    /// <summary>Sets each key to its value (creating the file and sections as needed); a null value removes the key.</summary>
    public static void Update(string path, IReadOnlyDictionary<string, object?> values)
    {
        var document = Read(path);
        foreach (var (key, value) in values)
        {
            var segments = key.Split(':');
            var parent = document;
            for (var i = 0; i < segments.Length - 1 && parent is not null; i++)
            {
                var child = Find(parent, segments[i]) as JsonObject;
                if (child is null)
                {
                    if (value is null)
                    {
                        parent = null;
                        break;
                    }
                    child = new JsonObject();
                    parent[segments[i]] = child;
                }
                parent = child;
            }
            if (parent is null)
                continue;

            var leaf = segments[^1];
            var existing = parent.FirstOrDefault(p => string.Equals(p.Key, leaf, StringComparison.OrdinalIgnoreCase)).Key ?? leaf;
            if (value is null)
                parent.Remove(existing);
            else
                parent[existing] = JsonSerializer.SerializeToNode(value, value.GetType());
        }

        var directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        var temp = path + ".tmp";
        File.WriteAllText(temp, document.ToJsonString(WriteOptions));
        File.Move(temp, path, overwrite: true);
    }

    private static JsonNode? Find(JsonObject obj, string name)
        => obj.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
}
