using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using VelriNor.Console.ViewModels.Pages;

namespace VelriNor.Console.Views.Controls;

/// <summary>The "Add computer" dialog: asks where to save the agent setup, then its view model downloads it.</summary>
public partial class ComputerSetupDialog : Window
{
    public ComputerSetupDialog() => InitializeComponent();

    private async void OnDownloadClicked(object? sender, RoutedEventArgs e)
    {
        // Without the dialog's view model there is nothing to download into, so the click does
        // nothing.
        if (DataContext is not ComputerSetupDialogViewModel vm)
            return;

        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save agent setup",
            SuggestedFileName = ComputerSetupDialogViewModel.SuggestedFileName,
            DefaultExtension = "exe",
            FileTypeChoices = [new FilePickerFileType("Setup program") { Patterns = ["*.exe"] }],
        });
        // Null means the picker was cancelled, and no file is opened.
        if (file is null)
            return;

        // The stream is disposed when the method ends, after the download finishes or throws.
        await using var stream = await file.OpenWriteAsync();
        await vm.DownloadAsync(stream, file.Name);
    }

    private void OnCloseClicked(object? sender, RoutedEventArgs e) => Close();
}
