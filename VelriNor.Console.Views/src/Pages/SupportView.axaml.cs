/*
 * Copies the view model's diagnostics text to the clipboard when clicked, and reports success or
 * failure in a label.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using VelriNor.Console.ViewModels.Pages;

namespace VelriNor.Console.Views.Pages;

public partial class SupportView : UserControl
{
    public SupportView() => InitializeComponent();

    private async void OnCopyDiagnosticsClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SupportViewModel viewModel) return;
        // The clipboard comes from the hosting top-level, so a detached control gets none and the
        // click does nothing.
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null) return;
        try
        {
            await clipboard.SetTextAsync(viewModel.Diagnostics);
            CopyLabel.Text = "Copied";
        }
        catch (Exception)
        {
            // On failure, the label points the user to copying the text by hand.
            CopyLabel.Text = "Copy failed — select the text below";
        }
    }
}
