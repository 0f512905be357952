using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using VelriNor.Console.Services;
using VelriNor.Console.ViewModels.Pages;

namespace VelriNor.Console.Views.Pages;

/// <summary>The page tree, built in code around the header and disk card of InventoryView.HeaderAndDiskCard: the computer list
/// on the left; the selected computer's header, hardware, disks and software (filter, CSV export) on the right.</summary>
public partial class InventoryView
{
    /// <summary>
    /// Rows are the title line, an error line shown only while ErrorMessage is non-empty, then the
    /// body. The body's columns are the list, a 16-pixel gap and the detail.
    /// </summary>
    private void InitializeComponent()
    {
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*"), Margin = new Thickness(28, 24) };
        Content = root;

        var exportStatus = Caption("ExportStatus");
        exportStatus.VerticalAlignment = VerticalAlignment.Center;
        root.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Margin = new Thickness(0, 0, 0, 16),
            Children =
            {
                new TextBlock { Classes = { "title" }, Text = "Inventory", VerticalAlignment = VerticalAlignment.Center },
                exportStatus,
            },
        });

        var error = Caption("ErrorMessage");
        error.TextWrapping = TextWrapping.Wrap;
        error.Margin = new Thickness(0, 0, 0, 12);
        error.Bind(TextBlock.ForegroundProperty, error.GetResourceObservable("Brush.Danger"));
        error.Bind(IsVisibleProperty, new Binding("ErrorMessage") { Converter = StringConverters.IsNotNullOrEmpty });
        Grid.SetRow(error, 1);
        root.Children.Add(error);

        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("240,16,*") };
        Grid.SetRow(body, 2);
        root.Children.Add(body);

        var computers = new ListBox
        {
            ItemTemplate = new FuncDataTemplate<ComputerRowViewModel>((_, _) => Text("Hostname")),
        };
        computers.Bind(ItemsControl.ItemsSourceProperty, new Binding("Computers"));
        computers.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedComputer") { Mode = BindingMode.TwoWay });
        body.Children.Add(new Border { Classes = { "card" }, Padding = new Thickness(0), Child = computers });

        var detail = new StackPanel { Spacing = 16 };
        detail.Bind(DataContextProperty, new Binding("Detail"));
        detail.Bind(IsVisibleProperty, new Binding("Detail") { Converter = ObjectConverters.IsNotNull });
        var scroll = new ScrollViewer { Content = detail };
        Grid.SetColumn(scroll, 2);
        body.Children.Add(scroll);

        detail.Children.Add(new Border { Classes = { "card" }, Child = BuildComputerHeader() });
        detail.Children.Add(BuildHardwareCard());
        detail.Children.Add(BuildDisksCard());
        detail.Children.Add(BuildSoftwareCard());
    }

    private static Border BuildHardwareCard()
    {
        // Column 1 is a 16-pixel gap: labels go in column 0, values in column 2.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,16,*"), RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto") };
        // The labels and paths arrays are paired by index. They must keep the same length and
        // order, and the grid needs a row for each entry.
        string[] labels = ["Processor", "Cores", "Memory", "Graphics"];
        string[] paths = ["Hardware.Cpu", "Hardware.Cores", "Hardware.Ram", "Hardware.Gpu"];
        for (var i = 0; i < labels.Length; i++)
        {
            var label = new TextBlock { Classes = { "caption" }, Text = labels[i] };
            var value = Text(paths[i]);
            Grid.SetRow(label, i);
            Grid.SetRow(value, i);
            Grid.SetColumn(value, 2);
            grid.Children.Add(label);
            grid.Children.Add(value);
        }

        return Card("Hardware", grid);
    }

    private static Border BuildDisksCard()
    {
        // Each disk gets its own row, bound to its InventoryDiskRow.
        var disks = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<InventoryDiskRow>((_, _) =>
            {
                var usage = new ProgressBar { Classes = { "usage" } };
                usage.Bind(ProgressBar.ValueProperty, new Binding("UsedPercent"));
                var line = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children = { Text("Name"), Caption("Free"), new TextBlock { Classes = { "caption" }, Text = "of" }, Caption("Size") },
                };
                return new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 0, 8), Children = { line, usage } };
            }),
        };
        disks.Bind(ItemsControl.ItemsSourceProperty, new Binding("Disks"));

        // The usage chart sits above the per-disk rows.
        return Card("Disks", new StackPanel { Children = { BuildDiskUsageCard(), disks } });
    }

    /// <summary>
    /// This method is not static because the export button uses an instance handler.
    /// </summary>
    private Border BuildSoftwareCard()
    {
        var query = new TextBox { PlaceholderText = "Name, publisher or version", Width = 260 };
        query.Bind(TextBox.TextProperty, new Binding("SoftwareQuery") { Mode = BindingMode.TwoWay });
        var export = new Button { Classes = { "secondary" }, Content = "Export CSV" };
        export.Click += OnExportClicked;
        var count = new TextBlock { Classes = { "caption" }, VerticalAlignment = VerticalAlignment.Center };
        // The count follows the filtered list, so it shows "12 applications" when the filter
        // leaves 12.
        count.Bind(TextBlock.TextProperty, new Binding("FilteredSoftware.Count") { StringFormat = "{0} applications" });
        var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { count, query, export } };

        // MaxHeight keeps a long list scrolling inside the grid instead of stretching the outer
        // scroll viewer.
        var software = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, MaxHeight = 480 };
        software.Bind(DataGrid.ItemsSourceProperty, new Binding("FilteredSoftware"));
        // NAME takes whatever width the three fixed columns (120 + 180 + 110 = 410 pixels) leave.
        software.Columns.Add(new DataGridTextColumn { Header = "NAME", Binding = new Binding(nameof(SoftwareEntryData.Name)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        software.Columns.Add(new DataGridTextColumn { Header = "VERSION", Binding = new Binding(nameof(SoftwareEntryData.Version)), Width = new DataGridLength(120) });
        software.Columns.Add(new DataGridTextColumn { Header = "PUBLISHER", Binding = new Binding(nameof(SoftwareEntryData.Publisher)), Width = new DataGridLength(180) });
        software.Columns.Add(new DataGridTextColumn { Header = "INSTALLED", Binding = new Binding(nameof(SoftwareEntryData.InstalledDate)), Width = new DataGridLength(110) });

        return Card("Installed software", new StackPanel { Spacing = 10, Children = { tools, software } });
    }

    private static Border Card(string title, Control content) => new()
    {
        Classes = { "card" },
        Child = new StackPanel
        {
            Spacing = 10,
            Children = { new TextBlock { Classes = { "section" }, Text = title }, content },
        },
    };

    private static TextBlock Text(string path)
    {
        // Long values end in an ellipsis instead of wrapping.
        var text = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }

    private static TextBlock Caption(string path)
    {
        // Caption shares Text's binding and trimming, and adds only the class.
        var text = Text(path);
        text.Classes.Add("caption");
        return text;
    }
}
