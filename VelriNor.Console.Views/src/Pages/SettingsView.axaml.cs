/*
 * Handles the export and import buttons of a settings page by running the platform file pickers
 * and passing text to and from the SettingsViewModel bound as DataContext. Export asks the view
 * model for JSON and writes it as UTF-8 to the chosen file. Import reads one picked file into text
 * and hands it to the view model for a preview. Results and failures are reported through the view
 * model's BackupStatus and BackupError properties.
 */
using System.IO;
using System.Text;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using VelriNor.Console.ViewModels.Pages;

namespace VelriNor.Console.Views.Pages;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Shared by both pickers; the pattern matches the double extension of the suggested export
    /// file name.
    /// </summary>
    private static readonly FilePickerFileType BackupFileType = new("VelriNor backup")
    {
        Patterns = new[] { "*.velrinor.json" },
    };

    public SettingsView()
    {
        InitializeComponent();
    }

    private async void OnExportClicked(object? sender, RoutedEventArgs e)
    {
        // The pickers come from the top level's storage provider, so the handler does nothing
        // until both it and the view model are available.
        if (DataContext is not SettingsViewModel vm) return;
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;

        var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = $"console-{System.DateTime.Now:yyyyMMdd-HHmmss}.velrinor.json",
            FileTypeChoices = new[] { BackupFileType },
        });
        // A null file means the dialog was cancelled.
        if (file is null) return;

        try
        {
            var json = await vm.BuildExportJsonAsync();
            // When the view model returns null, the handler writes nothing and sets no status.
            if (json is null) return;
            await using var stream = await file.OpenWriteAsync();
            var bytes = Encoding.UTF8.GetBytes(json);
            await stream.WriteAsync(bytes);
            vm.BackupStatus = $"Exported {file.Name}. It contains no passwords or tokens.";
        }
        catch (System.Exception ex)
        {
            vm.BackupError = $"Export failed: {ex.Message}";
        }
    }

    private async void OnImportClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SettingsViewModel vm) return;
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;

        var picked = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            FileTypeFilter = new[] { BackupFileType, FilePickerFileTypes.All },
        });
        // An empty list means the dialog was cancelled.
        if (picked.Count == 0) return;

        string json;
        try
        {
            await using var stream = await picked[0].OpenReadAsync();
            // The 1 MiB limit (1024 * 1024 bytes) is checked only on seekable streams; a
            // non-seekable stream is read to the end without a limit.
            if (stream.CanSeek && stream.Length > 1024 * 1024)
            {
                vm.BackupError = "That file is too large to be a VelriNor backup.";
                return;
            }
            using var reader = new StreamReader(stream, Encoding.UTF8);
            json = await reader.ReadToEndAsync();
        }
        catch (System.Exception ex)
        {
            vm.BackupError = $"Could not read the file: {ex.Message}";
            return;
        }

        // This call sits outside the try block, so exceptions from the preview are not caught by
        // this handler.
        await vm.PreviewImportAsync(json);
    }
}
