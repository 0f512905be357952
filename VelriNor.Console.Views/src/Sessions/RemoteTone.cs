using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using VelriNor.Console.Views.Converters;

namespace VelriNor.Console.Views.Sessions;

/// <summary>The remote session window's chat status tone → the theme's brush for its text: the primary colour for
/// "info" (a message from the computer's user), the secondary text colour otherwise.</summary>
public sealed class RemoteTone : OneWayConverter
{
    public static RemoteTone Instance { get; } = new();

    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Application.Current is { } app
           && app.TryGetResource(value as string == "info" ? "Brush.Primary" : "Brush.TextSecondary", app.ActualThemeVariant, out var brush)
            ? brush
            : null;
}
