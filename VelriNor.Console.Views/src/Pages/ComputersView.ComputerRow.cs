/*
 * builds a fresh, unshared control tree for one computer on each call, with no data of its own:
 * every text and the meter width come from bindings on paths of whatever DataContext the returned
 * row ends up with.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using VelriNor.Console.Services;
using VelriNor.Console.ViewModels;
using VelriNor.Console.ViewModels.Pages;
using VelriNor.Console.Views.Converters;

namespace VelriNor.Console.Views.Pages;

public partial class ComputersView : UserControl {
    // one computer card: name and status caption on top, a usage meter with its value text below.
    private static Control BuildComputerRow() {
        // the bottom margin of 8 leaves a gap under this card.
        var row = new Border {
            Margin = new Thickness(0, 0, 0, 8),
            Padding = new Thickness(12)
        };
        row.Classes.Add("card-row");

        var stack = new StackPanel { Spacing = 8 };
        row.Child = stack;

        // "*,Auto" lets the name take the spare width while the status sits right, sized to its
        // text; the usage grid below splits meter and value the same way.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        stack.Children.Add(header);

        var name = new TextBlock();
        Grid.SetColumn(name, 0);
        name.Classes.Add("mono");
        // a binding with no source resolves "Name" against the inherited DataContext.
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.FontWeight = FontWeight.SemiBold;
        header.Children.Add(name);

        var status = new TextBlock();
        Grid.SetColumn(status, 1);
        status.Classes.Add("mono");
        status.Classes.Add("caption");
        status.Bind(TextBlock.TextProperty, new Binding("Status"));
        header.Children.Add(status);

        var usage = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        stack.Children.Add(usage);

        var meter = new Border();
        Grid.SetColumn(meter, 0);
        meter.Classes.Add("meter");
        var fill = new Border();
        // the fill's width comes from LoadFraction through FractionToWidthConverter, which
        // receives "180" as a string parameter.
        fill.Bind(Layoutable.WidthProperty, new Binding("LoadFraction") {
            Converter = FractionToWidthConverter.Instance,
            ConverterParameter = "180"
        });
        meter.Child = fill;
        usage.Children.Add(meter);

        var load = new TextBlock();
        Grid.SetColumn(load, 1);
        load.Classes.Add("mono");
        load.Classes.Add("caption");
        load.Bind(TextBlock.TextProperty, new Binding("LoadText"));
        // the left margin keeps the value text off the meter.
        load.Margin = new Thickness(10, 0, 0, 0);
        usage.Children.Add(load);

        return row;
    }
}
