/*
 * Avalonia view code-behind that passes the alert row held in a clicked button's Tag to the view
 * model's acknowledge command.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

using VelriNor.Console.ViewModels.Pages;

namespace VelriNor.Console.Views.Pages;

public partial class MonitoringView : UserControl
{
    public MonitoringView()
    {
        InitializeComponent();
    }

    private void OnAcknowledgeClicked(object? sender, RoutedEventArgs e)
    {
        // Clicks are silently ignored unless the sender is a Button tagged with an
        // AlertRowViewModel and the DataContext is a MonitoringViewModel.
        if (sender is not Button { Tag: AlertRowViewModel row }) return;
        if (DataContext is not MonitoringViewModel vm) return;
        vm.AcknowledgeCommand.Execute(row);
    }
}
