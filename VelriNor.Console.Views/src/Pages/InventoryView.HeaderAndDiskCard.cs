/*
 * Builds two parts of the inventory page in code: a computer header and a local disk usage card.
 * Each returns a control tree whose bindings use relative paths, so they resolve against the
 * DataContext the hosting element passes down. The two builders share no state and can be called
 * in any order. Look and colour come from style class names and application resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using VelriNor.Console.Views.Controls;
using VelriNor.Console.Views.Converters;
using Path = Avalonia.Controls.Shapes.Path;

namespace VelriNor.Console.Views.Pages;

public partial class InventoryView : UserControl
{
    private static Control BuildComputerHeader()
    {
        // The Auto column sizes to the status dot, and the star column gives the text stack the
        // remaining width, so long names are trimmed with an ellipsis instead of widening the
        // header.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
        };

        var statusDot = new StatusDot
        {
            Width = 8,
            Height = 8,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 6, 12, 0),
        };
        Grid.SetColumn(statusDot, 0);
        // The converter turns the summary's status string into the value StatusDot.StatusProperty
        // expects, so the dot's appearance follows the bound status.
        statusDot.Bind(StatusDot.StatusProperty, new Binding("Summary.Status")
        {
            Converter = StatusStringToComputerStatusConverter.Instance,
        });
        grid.Children.Add(statusDot);

        var textPanel = new StackPanel
        {
            Spacing = 2,
        };
        Grid.SetColumn(textPanel, 1);
        grid.Children.Add(textPanel);

        var nameText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        textPanel.Children.Add(nameText);

        var provisioningText = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        provisioningText.Classes.Add("caption");
        provisioningText.Bind(TextBlock.TextProperty, new Binding("ProvisioningSummary"));
        textPanel.Children.Add(provisioningText);

        var operatingSystemText = new TextBlock();
        operatingSystemText.Classes.Add("mono");
        operatingSystemText.Classes.Add("caption");
        operatingSystemText.Bind(TextBlock.TextProperty, new Binding("Hardware.OperatingSystem"));
        textPanel.Children.Add(operatingSystemText);

        return grid;
    }

    private static Control BuildDiskUsageCard()
    {
        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 10),
            Padding = new Thickness(14, 12, 14, 12),
        };
        card.Classes.Add("card-row");

        var content = new StackPanel
        {
            Spacing = 8,
        };
        card.Child = content;

        // The columns are the icon, a fixed 10-pixel gap, the percentage filling the leftover
        // width, and the summary sized to its content at the right edge.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,10,*,Auto"),
        };
        content.Children.Add(header);

        var icon = new Path
        {
            Width = 15,
            Height = 15,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(icon, 0);
        icon.Classes.Add("icon");
        // The icon geometry is looked up once at build time. If there is no current application,
        // or the resource is missing or is not a Geometry, the path keeps no data and draws
        // nothing.
        if (Application.Current?.TryFindResource("Icon.Storage", out var iconData) == true && iconData is Geometry geometry)
        {
            icon.Data = geometry;
        }
        // Unlike the geometry, the stroke is bound to a resource observable, so it updates when
        // the resource changes.
        icon.Bind(Shape.StrokeProperty, icon.GetResourceObservable("Brush.TextSecondary"));
        header.Children.Add(icon);

        var percentText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(percentText, 2);
        percentText.Classes.Add("mono");
        percentText.Bind(TextBlock.TextProperty, new Binding("LocalDiskUsagePercent"));
        header.Children.Add(percentText);

        var summaryText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(summaryText, 3);
        summaryText.Classes.Add("mono");
        summaryText.Classes.Add("caption");
        summaryText.Bind(TextBlock.TextProperty, new Binding("LocalDiskUsageSummary"));
        header.Children.Add(summaryText);

        var usageBar = new ProgressBar();
        usageBar.Classes.Add("usage");
        // This binds the same percent value as the header text. The bar's default range is 0 to
        // 100, so a value of 42 fills 42 percent, unless a style for the usage class changes that
        // range.
        usageBar.Bind(ProgressBar.ValueProperty, new Binding("LocalDiskUsagePercent"));
        content.Children.Add(usageBar);

        var captionText = new TextBlock();
        captionText.Classes.Add("caption");
        // This binds the same summary property as the header's right column, so both show
        // identical text.
        captionText.Bind(TextBlock.TextProperty, new Binding("LocalDiskUsageSummary"));
        content.Children.Add(captionText);

        return card;
    }
}
