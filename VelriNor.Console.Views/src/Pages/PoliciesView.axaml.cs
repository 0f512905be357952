/*
 * Code-behind for a page that creates, edits and deletes policies through modal dialogs. Each
 * click handler first needs the page's data context to be a PoliciesViewModel and the control to
 * sit inside a Window, which owns the dialog; otherwise the click does nothing. Dialog results go
 * to the view model or to the clicked row, and any exception becomes status text instead of
 * escaping the async void handler.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using VelriNor.Console.ViewModels.Pages;
using VelriNor.Console.Views.Controls;

namespace VelriNor.Console.Views.Pages;

public partial class PoliciesView : UserControl
{
    public PoliciesView()
    {
        InitializeComponent();
    }

    private async void OnNewClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not PoliciesViewModel vm ||
            TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }

        try
        {
            // Passing null instead of an existing draft opens the editor for a new policy.
            var draft = await PolicyEditorDialog.ShowAsync(
                owner,
                new PolicyEditorViewModel(null));
            // A null result means the dialog closed without a draft, so nothing is created.
            if (draft is null)
            {
                return;
            }

            await vm.CreatePolicyAsync(draft);
        }
        catch (Exception ex)
        {
            vm.StatusText = $"Could not create policy: {ex.Message}";
        }
    }

    private async void OnEditClicked(object? sender, RoutedEventArgs e)
    {
        // The row to act on comes from the button's Tag, so a button without a row tag is ignored.
        if (sender is not Button { Tag: PolicyRowViewModel rule } ||
            DataContext is not PoliciesViewModel vm ||
            TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }

        try
        {
            var original = rule.ToDraft();
            var draft = await PolicyEditorDialog.ShowAsync(
                owner,
                new PolicyEditorViewModel(original));
            // The draft is compared with a fresh snapshot of the row, so an unchanged edit causes
            // no save.
            if (draft is null || draft == rule.ToDraft())
            {
                return;
            }

            await rule.ApplyEditAsync(draft);
        }
        catch (Exception ex)
        {
            vm.StatusText = $"Could not save policy: {ex.Message}";
        }
    }

    private async void OnDeleteClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: PolicyRowViewModel rule } ||
            DataContext is not PoliciesViewModel vm ||
            TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }

        try
        {
            var confirmed = await ConfirmDialog.ShowAsync(
                owner,
                "Delete policy",
                $"Delete the \"{rule.Summary}\" policy? Alerts for it will stop being raised.",
                "Delete");
            if (!confirmed)
            {
                return;
            }

            // The row is deleted through the view model's command, and only after the user
            // confirms.
            vm.DeleteRuleCommand.Execute(rule);
        }
        catch (Exception ex)
        {
            vm.StatusText = $"Could not delete policy: {ex.Message}";
        }
    }
}
