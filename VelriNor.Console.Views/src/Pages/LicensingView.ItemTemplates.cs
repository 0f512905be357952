/*
 * Builds the controls for the licensing page's list items in code: a wrapped caption per feature
 * and a horizontal row per licence key with an id and a "Current" badge. Every value comes from
 * bindings on the item's DataContext, so the controls stay empty until one is set.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using VelriNor.Console.ViewModels.Pages;

namespace VelriNor.Console.Views.Pages;

public partial class LicensingView : UserControl
{
    private static Control BuildFeatureItem()
    {
        var feature = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        feature.Classes.Add("caption");
        // With no path, the binding uses the DataContext itself, so a feature item "Export"
        // renders as "✓ Export".
        feature.Bind(TextBlock.TextProperty, new Binding { StringFormat = "✓ {0}" });
        return feature;
    }

    private static Control BuildKeyItem()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6d,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12d, 0d, 12d, 0d)
        };

        var id = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        id.Classes.Add("mono");
        id.Bind(TextBlock.TextProperty, new Binding("ShortId"));
        // The row shows only ShortId, and the full licence id is available through the tooltip.
        id.Bind(ToolTip.TipProperty, new Binding("LicenseId"));
        panel.Children.Add(id);

        var badge = new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = "Current" }
        };
        badge.Classes.Add("pill");
        badge.Classes.Add("success");
        // Visibility follows IsCurrent, so only the current licence's row shows the badge.
        badge.Bind(Visual.IsVisibleProperty, new Binding("IsCurrent"));
        panel.Children.Add(badge);

        return panel;
    }
}
