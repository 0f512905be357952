/*
 * Builds an add/edit user window whose mode depends on whether an existing row is passed, and
 * returns the task from ShowDialog. On submit, it checks the email and role, and a manual password
 * when adding. It then awaits the supplied delegate: an error result is shown and the window stays
 * open, otherwise the window closes with that result. Cancel closes with null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using VelriNor.Console.Services;
using VelriNor.Console.ViewModels.Pages;

namespace VelriNor.Console.Views.Controls;

/// <summary>
/// Add / edit user dialog. Two modes — create sets the temporary password, edit
/// keeps it. Roles come in as the pre-loaded catalogue; submit runs the supplied
/// delegate and keeps the dialog open on a failure so the name stays filled in.
/// </summary>
public partial class UserEditDialog : Avalonia.Controls.Window
{
    /// <summary>
    /// Placeholder that returns a result with no error; ShowAsync always replaces it with the
    /// caller's delegate.
    /// </summary>
    private Func<UserForm, Task<UserActionResult>> _submit = _ =>
        Task.FromResult(new UserActionResult(null, null));

    private bool _isAdd;

    public UserEditDialog()
    {
        InitializeComponent();
    }

    public static Task<UserActionResult> ShowAsync(Window owner, IReadOnlyList<RoleData> roles,
        UserRowViewModel? existing, Func<UserForm, Task<UserActionResult>> submit)
    {
        // A null existing row means add mode; the flag is kept so submit knows whether to read the
        // password.
        var dialog = new UserEditDialog { _submit = submit, _isAdd = existing is null };
        dialog.Title = existing is null ? "Add user" : $"Edit {existing.Email}";
        dialog.SubmitButton.Content = existing is null ? "Add user" : "Save";
        dialog.PasswordPanel.IsVisible = existing is null;
        dialog.RoleBox.ItemsSource = roles;
        if (existing is not null)
        {
            dialog.EmailBox.Text = existing.Email;
            dialog.NameBox.Text = existing.DisplayName;
            // If the row's role id is not in the catalogue, FirstOrDefault leaves nothing
            // selected, so submit reports the role as required.
            dialog.RoleBox.SelectedItem = roles.FirstOrDefault(r => r.RoleId == existing.Data.RoleId);
        }

        // Focus the first field once the window is up.
        dialog.Opened += (_, _) => dialog.EmailBox.Focus();
        return dialog.ShowDialog<UserActionResult>(owner);
    }

    private async void OnSubmitClicked(object? sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text?.Trim() ?? string.Empty;
        if (email.Length == 0 || RoleBox.SelectedItem is not RoleData role)
        {
            ShowError("Email and role are required.");
            return;
        }

        string? password = null;
        // The password is read only when adding with the manual option checked; otherwise null is
        // sent.
        if (_isAdd && ManualRadio.IsChecked == true)
        {
            password = PasswordBox.Text ?? string.Empty;
            // For example, nine characters are rejected and ten are accepted.
            if (password.Length < 10)
            {
                ShowError("The password must be at least 10 characters.");
                return;
            }
        }

        // Blocks a second submit while the delegate runs; the finally block re-enables it, so the
        // user can retry after an error.
        SubmitButton.IsEnabled = false;
        try
        {
            var result = await _submit(new UserForm(email, NameBox.Text ?? string.Empty, role, password));
            if (result.Error is { } error)
            {
                ShowError(error);
                return;
            }

            // The result becomes the value of the task ShowAsync returned.
            Close(result);
        }
        finally
        {
            SubmitButton.IsEnabled = true;
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorPanel.IsVisible = true;
    }

    private void OnCancelClicked(object? sender, RoutedEventArgs e) => Close(null);
}
