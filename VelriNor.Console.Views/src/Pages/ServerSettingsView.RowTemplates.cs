/*
 * Builds in code the two row templates for the server settings view. One row shows a group pill
 * beside a bold name and its value; the other shows a name, detail and status in three columns.
 * Each template ignores its arguments and builds a fresh control tree per item. Its bindings
 * resolve by name against that item's data context at runtime.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using VelriNor.Console.Services;
using VelriNor.Console.ViewModels.Pages;

namespace VelriNor.Console.Views.Pages;

public partial class ServerSettingsView : UserControl
{
    public static FuncDataTemplate<object> SettingRowTemplate { get; } = new((_, _) => BuildSettingRow());

    public static FuncDataTemplate<object> EntryRowTemplate { get; } = new((_, _) => BuildEntryRow());

    private static Control BuildSettingRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(110, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            },
            Margin = new Thickness(0, 2, 0, 2)
        };

        var pillText = new TextBlock();
        pillText.Bind(TextBlock.TextProperty, new Binding("Group"));

        var pill = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Child = pillText
        };
        pill.Classes.Add("pill");
        // Binding to the resource observable, rather than looking the brush up once, lets the pill
        // background follow theme changes after the pill joins the tree.
        pill.Bind(Border.BackgroundProperty, pill.GetResourceObservable("Brush.Secondary.SoftBg"));
        row.Children.Add(pill);

        var detail = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(detail, 1);
        // The caption size is read once when the row is built; if the resource is missing or is
        // not a double, the default font size stays.
        if (Application.Current?.TryFindResource("FontSize.Caption", out var fontSize) == true && fontSize is double size)
            detail.FontSize = size;

        var name = new Run { FontWeight = FontWeight.SemiBold };
        name.Bind(Run.TextProperty, new Binding("Name"));
        var value = new Run();
        value.Bind(Run.TextProperty, new Binding("Value"));
        // Keeping name and value as runs in one wrapping TextBlock makes them flow as a single
        // line of text, such as "Name: Value".
        detail.Inlines = new InlineCollection { name, new Run(": "), value };
        row.Children.Add(detail);

        return row;
    }

    private static Control BuildEntryRow()
    {
        // The star column takes whatever width the two Auto columns leave, so a long detail or
        // status narrows the name column.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            }
        };

        var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        name.Classes.Add("mono");
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        row.Children.Add(name);

        var detail = new TextBlock
        {
            Margin = new Thickness(16, 0, 16, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(detail, 1);
        detail.Classes.Add("caption");
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        row.Children.Add(detail);

        var status = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(status, 2);
        status.Classes.Add("caption");
        status.Bind(TextBlock.TextProperty, new Binding("Status"));
        row.Children.Add(status);

        return row;
    }
}
