/*
 * Confirms deletion of the selected role in a dialog, then runs the view model's delete command,
 * reporting any failure through the view model's status text.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using VelriNor.Console.ViewModels.Pages;
using VelriNor.Console.Views.Controls;

namespace VelriNor.Console.Views.Pages;

public partial class RolesView : UserControl
{
    public RolesView() { InitializeComponent(); }

    private async void OnDeleteClicked(object? sender, RoutedEventArgs e)
    {
        // Does nothing unless there is a view model, a selected non-builtin role and a Window to
        // own the dialog.
        if (DataContext is not RolesViewModel vm || vm.SelectedRole is not { IsBuiltin: false } role
            || TopLevel.GetTopLevel(this) is not Window window) return;
        try
        {
            // CanExecute is checked only after the dialog closes, so the command's state at that
            // moment decides.
            if (await ConfirmDialog.ShowAsync(window, "Delete role",
                    $"Delete the role \"{role.Name}\"? This can't be undone.", "Delete")
                && vm.DeleteCommand.CanExecute(null))
                await vm.DeleteCommand.ExecuteAsync(null);
        }
        catch (Exception ex) { vm.StatusText = "Could not delete role: " + ex.Message; }
    }
}
