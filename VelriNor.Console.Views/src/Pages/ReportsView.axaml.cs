/*
 * Lets the user save a CSV of computers built by the bound ReportsViewModel to a file they pick.
 * The export silently stops if there is no such view model, no top-level window, or the user
 * cancels the picker. The outcome is reported through the view model's StatusText.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VelriNor.Console.ViewModels.Pages;

namespace VelriNor.Console.Views.Pages;

public partial class ReportsView : UserControl
{
    public ReportsView()
    {
        InitializeComponent();
    }

    private async void OnExportClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not ReportsViewModel vm)
        {
            return;
        }

        var top = TopLevel.GetTopLevel(this);
        if (top is null)
        {
            return;
        }

        IStorageFile? file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = $"computers-{DateTime.Now:yyyyMMdd-HHmmss}.csv",
        });

        // A null result means the user cancelled the picker.
        if (file is null)
        {
            return;
        }

        try
        {
            // ConfigureAwait(true) resumes on the UI thread, where StatusText is then set.
            string csv = await vm.BuildComputersCsvAsync().ConfigureAwait(true);
            await using var stream = await file.OpenWriteAsync().ConfigureAwait(true);
            // GetBytes adds no UTF-8 byte-order mark.
            byte[] bytes = Encoding.UTF8.GetBytes(csv);
            await stream.WriteAsync(bytes, CancellationToken.None).ConfigureAwait(true);
            vm.StatusText = $"Exported {file.Name}.";
        }
        catch (Exception ex)
        {
            // Failures while building or writing are shown as status text instead of escaping this
            // async void handler.
            vm.StatusText = $"Export failed: {ex.Message}";
        }
    }
}
