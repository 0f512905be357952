/*
 * Handles the license-file button: it finds the view model and window, opens a single-file picker,
 * streams the chosen file into the view model, and reports any failure through the view model's
 * apply status.
 */
#nullable disable
using System;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using VelriNor.Console.ViewModels.Pages;

namespace VelriNor.Console.Views.Pages;

/// <summary>
/// Licensing page — import a <c>.dvmlic</c>, copy the installation id.
/// </summary>
public partial class LicensingView : UserControl
{
    private static readonly FilePickerFileType LicenseFileType = new("VelriNor license (*.dvmlic)")
    {
        Patterns = new[] { "*.dvmlic" }
    };

    /// <summary>
    /// This is async void because it is an event handler, so exceptions from the picker or loading
    /// are caught below instead of escaping.
    /// </summary>
    private async void OnChooseFileClicked(object? sender, RoutedEventArgs e)
    {
        // Without a view model or host window the click silently does nothing.
        if (DataContext is not LicensingViewModel vm)
        {
            return;
        }

        TopLevel? top = TopLevel.GetTopLevel(this);
        if (top == null)
        {
            return;
        }

        try
        {
            var picks = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Choose license file",
                AllowMultiple = false,
                FileTypeFilter = new[] { LicenseFileType, FilePickerFileTypes.All }
            });

            // Cancelling the picker yields an empty list, so nothing is loaded.
            if (picks.Count > 0)
            {
                // The stream is disposed once LoadLicenseFileAsync returns, so the view model must
                // finish reading it within that call.
                await using System.IO.Stream stream = await picks[0].OpenReadAsync();
                await vm.LoadLicenseFileAsync(stream);
            }
        }
        catch (Exception ex)
        {
            // Failures from picking, opening or loading all end up here.
            vm.ApplyFailed = true;
            vm.ApplyMessage = $"Could not open the file: {ex.Message}";
        }
    }
}
