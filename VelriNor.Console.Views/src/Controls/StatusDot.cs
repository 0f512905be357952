using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace VelriNor.Console.Views.Controls;

/// <summary>A computer's state as a <see cref="StatusDot"/> colours it.</summary>
public enum ComputerStatus
{
    Unknown,
    Online,
    Offline,
    Warning,
    Critical,
}

/// <summary>A small filled circle in the theme's colour for a <see cref="ComputerStatus"/>.</summary>
public class StatusDot : Control
{
    public static readonly StyledProperty<ComputerStatus> StatusProperty =
        AvaloniaProperty.Register<StatusDot, ComputerStatus>(nameof(Status));

    static StatusDot() => AffectsRender<StatusDot>(StatusProperty);

    public StatusDot()
    {
        Width = 8;
        Height = 8;
        // The brushes follow the theme, so a theme change repaints the dot.
        ActualThemeVariantChanged += (_, _) => InvalidateVisual();
    }

    public ComputerStatus Status
    {
        get => GetValue(StatusProperty);
        set => SetValue(StatusProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        var key = Status switch
        {
            ComputerStatus.Online => "Brush.Success",
            ComputerStatus.Warning => "Brush.Warning",
            ComputerStatus.Critical => "Brush.Danger",
            _ => "Brush.TextDisabled",
        };
        var brush = this.TryFindResource(key, ActualThemeVariant, out var found) && found is IBrush b ? b : Brushes.Gray;
        var radius = Math.Min(Bounds.Width, Bounds.Height) / 2;
        context.DrawEllipse(brush, null, new Point(Bounds.Width / 2, Bounds.Height / 2), radius, radius);
    }
}
