/*
 * Code-behind for the deployments page: a click handler opens the platform file picker filtered to
 * .exe and .msi files, hands the single chosen local path to the page's view model, and reports
 * picker failures through that view model's ErrorMessage.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using VelriNor.Console.ViewModels.Pages;

namespace VelriNor.Console.Views.Pages
{
    public partial class DeploymentsView : UserControl
    {
        private static readonly FilePickerFileType InstallerFileType = new("Installers (*.exe, *.msi)")
        {
            Patterns = ["*.exe", "*.msi"]
        };

        public DeploymentsView()
        {
            InitializeComponent();
        }

        private async void OnChooseInstallerClick(object? sender, RoutedEventArgs e)
        {
            // Does nothing unless the DataContext is a DeploymentsViewModel and the view is
            // attached to a top level, whose StorageProvider the picker needs.
            if (DataContext is not DeploymentsViewModel vm || TopLevel.GetTopLevel(this) is not { } top) return;
            try
            {
                var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "Choose installer",
                    AllowMultiple = false,
                    FileTypeFilter = [InstallerFileType]
                });
                // A cancelled picker returns an empty list, and a file without a local path is
                // skipped.
                if (files.Count > 0 && files[0].TryGetLocalPath() is { } path)
                    vm.SetInstallerFile(path);
            }
            catch (Exception ex)
            {
                // Errors are caught here because exceptions escaping an async void handler are not
                // returned to any caller.
                vm.ErrorMessage = "Could not open the file: " + ex.Message;
            }
        }
    }
}
