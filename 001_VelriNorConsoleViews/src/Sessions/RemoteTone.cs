using System.Globalization;
using Avalonia.Media;
using VelriNor.Console.Views.Converters;

namespace VelriNor.Console.Views.Sessions;

/// <summary>The remote session window's chat status tone → its text colour on the window's dark drawer.</summary>
public sealed class RemoteTone : OneWayConverter
{
    public static RemoteTone Instance { get; } = new();

    private static readonly IBrush Info = new SolidColorBrush(Color.Parse("#7fb6ff"));
    private static readonly IBrush Plain = new SolidColorBrush(Color.Parse("#a0a0a0"));

    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value as string == "info" ? Info : Plain;
}
