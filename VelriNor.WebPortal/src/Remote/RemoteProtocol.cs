using System.Collections.Frozen;
using System.Text;
using System.Text.Json;

using VelriNor.Console.Services;

namespace VelriNor.WebPortal.Remote;

/// <summary>One browser-originated mouse message from the remote-screen client.</summary>
public sealed record MouseInput(
    double X,
    double Y,
    bool LeftDown,
    bool LeftUp,
    bool RightDown,
    bool RightUp,
    int Wheel) : RemoteInput
{
    /// <inheritdoc />
    public override Task ApplyAsync(IRemoteScreenSession session) =>
        session.SendMouseAsync(X, Y, LeftDown, LeftUp, RightDown, RightUp, Wheel);
}

/// <summary>
/// An ordered batch of key transitions, sent to the session one after another.
/// </summary>
public sealed record KeysInput(IReadOnlyList<(int Vk, bool Down)> Keys) : RemoteInput
{
    /// <inheritdoc />
    public override async Task ApplyAsync(IRemoteScreenSession session)
    {
        foreach ((int vk, bool down) in Keys)
        {
            await session.SendKeyboardAsync(vk, down);
        }
    }
}

/// <summary>A JPEG settings change: largest image dimension and JPEG quality.</summary>
public sealed record QualityInput(int MaxDimension, int JpegQuality) : RemoteInput
{
    /// <inheritdoc />
    public override Task ApplyAsync(IRemoteScreenSession session) =>
        session.SendQualityAsync(MaxDimension, JpegQuality);
}

/// <summary>
/// Clipboard text to push into the owner's machine; <see cref="RemoteProtocol.MaxClipboardBytes" /> of
/// UTF-8 at most, validated before this exists.
/// </summary>
public sealed record ClipboardInput(string Text) : RemoteInput
{
    /// <inheritdoc />
    public override Task ApplyAsync(IRemoteScreenSession session) => session.SendClipboardAsync(Text);
}

/// <summary>A named OS power action.</summary>
public sealed record PowerInput(PowerActionKind Action) : RemoteInput
{
    /// <inheritdoc />
    public override Task ApplyAsync(IRemoteScreenSession session) => session.SendPowerActionAsync(Action);
}

/// <summary>A named restriction action.</summary>
public sealed record RestrictionInput(RestrictionActionKind Action) : RemoteInput
{
    /// <inheritdoc />
    public override Task ApplyAsync(IRemoteScreenSession session) =>
        session.SendRestrictionActionAsync(Action);
}

/// <summary>
/// The remote-screen input protocol. Decodes the small JSON messages and forwards them through the
/// existing <see cref="IRemoteScreenSession"/> API. Numeric values are always clamped on the way in so a
/// manipulated client can never inject absurd coordinates/wheel values or a malformed clipboard/quality payload.
/// </summary>
public static class RemoteProtocol
{
    /// <summary>Longest clipboard text the browser may push.</summary>
    public const int MaxClipboardBytes = 1024 * 1024;

    /// <summary>
    /// The largest input message, in bytes, that <see cref="Parse"/> accepts; larger ones are ignored.
    /// </summary>
    public const int MaxInputMessageBytes = 3 * 1024 * 1024;

    private static readonly int[] ModifierVks =
        [0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5, 0x5B, 0x5C, 0x10, 0x11, 0x12];

    private const int WheelLimit = 120 * 10;

    /// <summary>
    /// The server-owned quality presets. A hostile client can never send its own dimension or JPEG
    /// number; it names a preset, and this is the only place those numbers exist.
    /// </summary>
    public static readonly FrozenDictionary<string, QualityInput> Qualities =
        new Dictionary<string, QualityInput>
        {
            ["low"] = new QualityInput(800, 35),
            ["balanced"] = new QualityInput(1366, 55),
            ["high"] = new QualityInput(1920, 75),
        }.ToFrozenDictionary(StringComparer.Ordinal);

    private static readonly FrozenDictionary<string, PowerActionKind> PowerActions =
        Enum.GetValues<PowerActionKind>().ToFrozenDictionary(a => a.ToString(), StringComparer.Ordinal);

    private static readonly FrozenDictionary<string, RestrictionActionKind> RestrictionActions =
        Enum.GetValues<RestrictionActionKind>().ToFrozenDictionary(a => a.ToString(), StringComparer.Ordinal);

    /// <summary>
    /// Parses one text frame. Returns <see langword="null"/> for anything empty, oversized, malformed, or
    /// naming an unknown message. Uses a depth-limited <see cref="JsonDocument"/>.
    /// </summary>
    public static RemoteInput Parse(ReadOnlySpan<byte> utf8Json)
    {
        int length = utf8Json.Length;
        if (length > MaxInputMessageBytes || length == 0)
        {
            return null;
        }

        try
        {
            var reader = new Utf8JsonReader(utf8Json, new JsonReaderOptions { MaxDepth = 4 });
            using JsonDocument document = JsonDocument.ParseValue(ref reader);

            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("t", out JsonElement tagElement) ||
                tagElement.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            return tagElement.GetString() switch
            {
                "move" => Mouse(root, wheel: 0),
                "btn" => Button(root),
                "wheel" => Int(root, "d") is int d ? Mouse(root, Math.Clamp(d, -WheelLimit, WheelLimit)) : null,
                "key" => Key(root),
                "release" => new KeysInput(ModifierVks.Select(vk => (Vk: vk, Down: false)).ToArray()),
                "cad" => new KeysInput(new[]
                {
                    (0xA2, true),
                    (0xA4, true),
                    (0x2E, true),
                    (0x2E, false),
                    (0xA4, false),
                    (0xA2, false),
                }),
                "quality" => Str(root, "q") is string q && Qualities.TryGetValue(q, out QualityInput preset) ? preset : null,
                "clip" => Str(root, "text") is string text && Encoding.UTF8.GetByteCount(text) <= MaxClipboardBytes
                    ? new ClipboardInput(text)
                    : null,
                "power" => Str(root, "a") is string power && PowerActions.TryGetValue(power, out PowerActionKind a)
                    ? new PowerInput(a)
                    : null,
                "restrict" => Str(root, "a") is string restrict &&
                    RestrictionActions.TryGetValue(restrict, out RestrictionActionKind r)
                    ? new RestrictionInput(r)
                    : null,
                _ => null,
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static MouseInput Mouse(JsonElement root, int wheel)
    {
        (double? x, double? y) = (Fraction(root, "x"), Fraction(root, "y"));
        return x is null || y is null ? null : new MouseInput(x.Value, y.Value, false, false, false, false, wheel);
    }

    private static MouseInput Button(JsonElement root)
    {
        if (Mouse(root, 0) is not { } mouse || !root.TryGetProperty("down", out JsonElement down) ||
            down.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return null;
        }

        bool isDown = down.GetBoolean();
        return Int(root, "b") switch
        {
            0 => mouse with { LeftDown = isDown, LeftUp = !isDown },
            2 => mouse with { RightDown = isDown, RightUp = !isDown },
            _ => null,
        };
    }

    private static KeysInput Key(JsonElement root)
    {
        string code = Str(root, "code");
        int vk = code is null ? 0 : KeyCodes.ToVirtualKey(code);
        if (vk <= 0 ||
            !root.TryGetProperty("down", out JsonElement down) ||
            down.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return null;
        }

        return new KeysInput(new[] { (Vk: vk, Down: down.GetBoolean()) });
    }

    private static double? Fraction(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement e) && e.ValueKind == JsonValueKind.Number &&
            e.TryGetDouble(out double v) && double.IsFinite(v)
            ? Math.Clamp(v, 0.0, 1.0)
            : null;

    private static int? Int(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement e) && e.ValueKind == JsonValueKind.Number &&
            e.TryGetDouble(out double v) && double.IsFinite(v)
            ? (int)Math.Clamp(Math.Round(v), int.MinValue, int.MaxValue)
            : null;

    private static string Str(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
}
