using System.Buffers.Text;
using System.Text.Json;

namespace VelriNor.WebPortal.Auth;

/// <summary>
/// The operator facts inside an access token, read from its payload without validating it: the
/// token came from the server over the portal's own channel, and the server checks every call.
/// </summary>
public sealed class AccessTokenInfo
{
    public static readonly AccessTokenInfo Empty = new(null, null, null, false, new HashSet<string>(StringComparer.Ordinal));

    private AccessTokenInfo(string? userId, string? email, string? displayName, bool mustChangePassword, IReadOnlySet<string> permissions)
    {
        UserId = userId;
        Email = email;
        DisplayName = displayName;
        MustChangePassword = mustChangePassword;
        Permissions = permissions;
    }

    public string? UserId { get; }
    public string? Email { get; }
    public string? DisplayName { get; }
    public bool MustChangePassword { get; }
    public IReadOnlySet<string> Permissions { get; }

    /// <summary>Reads a JWT's claims; <see cref="Empty"/> for no token or one that isn't a JWT.</summary>
    public static AccessTokenInfo Parse(string? jwt)
    {
        var parts = jwt?.Split('.');
        if (parts is not { Length: 3 })
            return Empty;

        try
        {
            using var payload = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1]));
            var root = payload.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return Empty;

            var permissions = new HashSet<string>(StringComparer.Ordinal);
            if (root.TryGetProperty("permission", out var permission))
            {
                // One permission is a JSON string, several are an array.
                if (permission.ValueKind == JsonValueKind.String)
                    permissions.Add(permission.GetString()!);
                else if (permission.ValueKind == JsonValueKind.Array)
                    permissions.UnionWith(permission.EnumerateArray()
                        .Where(p => p.ValueKind == JsonValueKind.String)
                        .Select(p => p.GetString()!));
            }

            return new AccessTokenInfo(
                Text(root, "sub"),
                Text(root, "email"),
                Text(root, "display_name"),
                Text(root, "pwd_change_required") == "true",
                permissions);
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return Empty;
        }
    }

    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
