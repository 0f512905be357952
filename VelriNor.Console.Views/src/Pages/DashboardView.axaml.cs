/*
 * Builds the control's XAML-defined content and passes each acknowledge click's row, taken from
 * the button's Tag, to the dashboard view model's command.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using VelriNor.Console.ViewModels.Pages;

namespace VelriNor.Console.Views.Pages;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }

    private void OnAcknowledgeClicked(object? sender, RoutedEventArgs e)
    {
        // Does nothing unless the sender is a button tagged with a row and the DataContext is a
        // dashboard view model.
        if (sender is Button { Tag: AlertRowViewModel row } && DataContext is DashboardViewModel vm)
        {
            vm.AcknowledgeCommand.Execute(row);
        }
    }
}
