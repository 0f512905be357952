/*
 * Saves the agent setup program to a file the user picks, streaming the download from the setup
 * client straight into it. The handler disables the add button while downloading and writes
 * progress, success or the error into the status text. The finally block re-enables the button.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using VelriNor.Console.Services;
using VelriNor.Console.ViewModels;
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelriNor.Console.Views.Pages;

public partial class ComputersView : UserControl
{
    private async void OnAddComputerClick(object? sender, RoutedEventArgs e)
    {
        var status = this.FindControl<TextBlock>("SetupStatus")!;
        var addButton = this.FindControl<Button>("AddComputerButton")!;
        try
        {
            var agentSetupClient = ViewServices.Get<IAgentSetupClient>();
            var topLevel = TopLevel.GetTopLevel(this);
            // Without the service or a window there is no picker, so the click does nothing.
            if (agentSetupClient is null || topLevel is null)
            {
                return;
            }

            var saveFile = await topLevel.StorageProvider.SaveFilePickerAsync(
                new FilePickerSaveOptions
                {
                    Title = "Save agent setup",
                    SuggestedFileName = "VelriNor-Agent-Setup.exe",
                    DefaultExtension = "exe",
                    FileTypeChoices =
                    [
                        new FilePickerFileType("Setup program") { Patterns = ["*.exe"] },
                    ],
                });
            // Null means the picker was cancelled, so nothing is written.
            if (saveFile is null)
            {
                return;
            }

            // Stops a second click from starting another download while this one runs.
            addButton.IsEnabled = false;
            status.IsVisible = true;
            status.Text = "Downloading agent setup…";

            await using (var stream = await saveFile.OpenWriteAsync())
            {
                await agentSetupClient.DownloadSetupAsync(
                    stream,
                    new Progress<double>(p =>
                    {
                        // Progress runs this callback on the context captured when it was created,
                        // which is the UI thread here. P0 shows 0.42 as 42 percent.
                        status.Text = $"Downloading agent setup… {p:P0}";
                    }));
            }

            // Runs only after the await using block has disposed the stream, so the file is closed
            // before success is shown.
            status.Text = $"Saved {saveFile.Name}. Run it on the new computer (or use /VERYSILENT for a silent install).";
        }
        catch (Exception exception)
        {
            status.IsVisible = true;
            status.Text = $"Download failed: {exception.Message}";
        }
        finally
        {
            addButton.IsEnabled = true;
        }
    }
}
