using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using VelriNor.Console.Views.Controls;

namespace VelriNor.Console.Views.Converters;

/// <summary>Base of the one-way converters; the views use each through its static <c>Instance</c>.</summary>
public abstract class OneWayConverter : IValueConverter
{
    public abstract object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture);

    /// <summary>
    /// These converters feed one-way bindings only, so converting back always throws.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();

    /// <summary>An application resource (brush, geometry) for the current theme, or null.</summary>
    protected static object? Resource(string key)
        => Application.Current is { } app && app.TryGetResource(key, app.ActualThemeVariant, out var value) ? value : null;
}

/// <summary>Server status or severity text ("online", "critical", …) → the <see cref="ComputerStatus"/> of a <see cref="StatusDot"/>.</summary>
public sealed class StatusStringToComputerStatusConverter : OneWayConverter
{
    public static StatusStringToComputerStatusConverter Instance { get; } = new();

    /// <summary>
    /// The text is trimmed and lower-cased first, so " ONLINE" matches. Null or any unlisted text
    /// gives Unknown.
    /// </summary>
    public static ComputerStatus Parse(string? status) => status?.Trim().ToLowerInvariant() switch
    {
        "online" or "available" or "success" or "ok" or "healthy" => ComputerStatus.Online,
        "offline" => ComputerStatus.Offline,
        "warning" or "degraded" or "pending" or "away" or "busy" => ComputerStatus.Warning,
        "critical" or "error" or "danger" or "quarantined" => ComputerStatus.Critical,
        _ => ComputerStatus.Unknown,
    };

    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Parse(value as string);
}

/// <summary>Status or severity text → the theme brush for it (success, warning, danger, secondary text).</summary>
public sealed class StatusStringToBrushConverter : OneWayConverter
{
    public static StatusStringToBrushConverter Instance { get; } = new();

    /// <summary>
    /// This goes through the same Parse as the status dot, so the dot and the brush always agree.
    /// Offline and Unknown both get the secondary text brush.
    /// </summary>
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Resource(StatusStringToComputerStatusConverter.Parse(value as string) switch
        {
            ComputerStatus.Online => "Brush.Success",
            ComputerStatus.Warning => "Brush.Warning",
            ComputerStatus.Critical => "Brush.Danger",
            _ => "Brush.TextSecondary",
        });
}

/// <summary>A count → true when above zero.</summary>
public sealed class CountToVisibleConverter : OneWayConverter
{
    public static CountToVisibleConverter Instance { get; } = new();

    /// <summary>
    /// A value that is not an int, including null, counts as not visible.
    /// </summary>
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is int count && count > 0;
}

/// <summary>A count → true when zero (the empty-state text shows).</summary>
public sealed class CountToCollapsedConverter : OneWayConverter
{
    public static CountToCollapsedConverter Instance { get; } = new();

    /// <summary>
    /// This is the exact opposite of CountToVisibleConverter: null or a value that is not an int
    /// counts as empty, so the empty-state text shows.
    /// </summary>
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is not int count || count == 0;
}

public sealed class ToUpperConverter : OneWayConverter
{
    public static ToUpperConverter Instance { get; } = new();

    /// <summary>
    /// The binding's culture does the upper-casing. Null stays null.
    /// </summary>
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value?.ToString()?.ToUpper(culture);
}

/// <summary>A resource key ("Icon.Cpu") → that application resource.</summary>
public sealed class StringKeyToResourceConverter : OneWayConverter
{
    public static StringKeyToResourceConverter Instance { get; } = new();

    /// <summary>
    /// The key is tried as given, then with "Icon." in front, so "Cpu" also finds "Icon.Cpu". An
    /// empty or non-string value gives null.
    /// </summary>
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is string { Length: > 0 } key ? Resource(key) ?? Resource("Icon." + key) : null;
}

/// <summary>An accent token ("primary", "success", "warning", "danger", …) → its theme brush.</summary>
public sealed class AccentToForegroundBrushConverter : OneWayConverter
{
    public static AccentToForegroundBrushConverter Instance { get; } = new();

    /// <summary>
    /// Null or any unlisted token falls back to the primary brush.
    /// </summary>
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Resource((value as string)?.ToLowerInvariant() switch
        {
            "success" => "Brush.Success",
            "warning" => "Brush.Warning",
            "danger" => "Brush.Danger",
            "secondary" or "info" => "Brush.Secondary",
            "muted" or "neutral" => "Brush.TextSecondary",
            _ => "Brush.Primary",
        });
}

/// <summary>A fraction 0–1 → a width in pixels of the full width given as the parameter.</summary>
public sealed class FractionToWidthConverter : OneWayConverter
{
    public static FractionToWidthConverter Instance { get; } = new();

    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // The parameter is read with the invariant culture, so "240.5" parses the same in every
        // locale. A missing or unreadable parameter means 100.
        var full = double.TryParse(parameter?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var p) ? p : 100;
        var fraction = value is IConvertible c ? System.Convert.ToDouble(c, CultureInfo.InvariantCulture) : 0;
        // For example, 0.3 with "200" gives 60, 1.4 clamps to 200, and NaN gives 0.
        return Math.Clamp(double.IsNaN(fraction) ? 0 : fraction, 0, 1) * full;
    }
}

/// <summary>A chat bubble's IsMine → right alignment, else left.</summary>
public sealed class BoolToAlignmentConverter : OneWayConverter
{
    public static BoolToAlignmentConverter Instance { get; } = new();

    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? HorizontalAlignment.Right : HorizontalAlignment.Left;
}

/// <summary>An acknowledged alert is dimmed.</summary>
public sealed class BoolToDimOpacityConverter : OneWayConverter
{
    public static BoolToDimOpacityConverter Instance { get; } = new();

    /// <summary>
    /// Only true dims; false or null stays fully opaque.
    /// </summary>
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? 0.55 : 1.0;
}

/// <summary>The dark theme shows the sun (switch to light), the light theme the moon.</summary>
public sealed class BoolToThemeIconConverter : OneWayConverter
{
    public static BoolToThemeIconConverter Instance { get; } = new();

    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Resource(value is true ? "Icon.Sun" : "Icon.Moon");
}

public sealed class BoolToFleetStatusConverter : OneWayConverter
{
    public static BoolToFleetStatusConverter Instance { get; } = new();

    /// <summary>
    /// Anything but true, including null, shows Offline rather than Unknown.
    /// </summary>
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? ComputerStatus.Online : ComputerStatus.Offline;
}

public sealed class BoolToMuteIconConverter : OneWayConverter
{
    public static BoolToMuteIconConverter Instance { get; } = new();

    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Resource(value is true ? "Icon.MicOff" : "Icon.Mic");
}

public sealed class MuteToLabelConverter : OneWayConverter
{
    public static MuteToLabelConverter Instance { get; } = new();

    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? "Unmute" : "Mute";
}

/// <summary>True when the value's text equals the parameter (ignoring case).</summary>
public sealed class StringEqualsConverter : OneWayConverter
{
    public static StringEqualsConverter Instance { get; } = new();

    /// <summary>
    /// Both sides are compared as text, so an enum value matches its name. Two nulls count as
    /// equal.
    /// </summary>
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => string.Equals(value?.ToString(), parameter?.ToString(), StringComparison.OrdinalIgnoreCase);
}
