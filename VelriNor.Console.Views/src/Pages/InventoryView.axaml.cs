using Avalonia.Controls;
using Avalonia.Interactivity;
using VelriNor.Console.ViewModels.Pages;

namespace VelriNor.Console.Views.Pages;

public partial class InventoryView : UserControl
{
    // Parameterless constructor required by Avalonia's XAML loader.
    public InventoryView()
    {
        InitializeComponent();
    }

    // Export the current filter - APPLICATIONS and their discovered
    // COPIES - to a UTF-8 CSV via the standard save dialog.
    // The ViewModel builds the CSV so client filtering is respected.
    private async void OnExportClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not InventoryViewModel vm || vm.Detail is not { } detail)
        {
            return;
        }

        // The storage provider comes from the top level, which is null while the view is detached.
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
        {
            return;
        }

        var file = await topLevel.StorageProvider.SaveFilePickerAsync(
            new Avalonia.Platform.Storage.FilePickerSaveOptions
            {
                SuggestedFileName =
                    $"software-{detail.Hostname}-{System.DateTime.Now:yyyyMMdd-HHmmss}.csv",
            });
        // Null when the user cancels the dialog; the status stays unchanged.
        if (file is null)
        {
            return;
        }

        try
        {
            // GetBytes writes no byte-order mark. The text is built before the file is opened, so
            // a failure here leaves the file untouched.
            var bytes = System.Text.Encoding.UTF8.GetBytes(detail.BuildSoftwareCsv());
            await using var stream = await file.OpenWriteAsync();
            await stream.WriteAsync(bytes);
            vm.ExportStatus =
                $"Exported {detail.FilteredSoftware.Count} applications to {file.Name}.";
        }
        catch (System.Exception ex)
        {
            // The handler is async void, so errors are caught here and reported in the status
            // line.
            vm.ExportStatus = "Export failed: " + ex.Message;
        }
    }
}
