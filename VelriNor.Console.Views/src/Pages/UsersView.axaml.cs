/*
 * Turns the users roster's button clicks into dialog flows. Each handler gets the view model from
 * DataContext and the owning window from the visual tree, takes the target row from the clicked
 * control's Tag, and does nothing if any of these is missing. Every flow runs inside Guard, so an
 * exception from a dialog or a view-model call becomes the view model's status text. Delete and
 * reset always ask for confirmation first, and deactivating does too; add and reset then show any
 * temporary password that comes back.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using VelriNor.Console.ViewModels.Pages;
using VelriNor.Console.Views.Controls;

namespace VelriNor.Console.Views.Pages;

/// <summary>The users roster and its add/edit/reset/active/delete dialogs.</summary>
public partial class UsersView : UserControl
{
    public UsersView() => this.InitializeComponent();

    /// <summary>
    /// Null when DataContext is unset or of another type, which the handlers treat as a no-op.
    /// </summary>
    private UsersViewModel? Vm => this.DataContext as UsersViewModel;

    /// <summary>
    /// The dialogs need a Window owner; this is null when the control is not attached or its top
    /// level is not a Window.
    /// </summary>
    private Window? Owner => TopLevel.GetTopLevel(this) as Window;

    private async void OnAddClicked(object? sender, RoutedEventArgs e)
    {
        var vm = this.Vm;
        var owner = this.Owner;
        if (vm is null || owner is null)
        {
            return;
        }

        await Guard(vm, async () =>
        {
            // The submitted form is captured from the save callback so that, after the dialog
            // closes, the password dialog knows which email the password belongs to.
            UserForm? form = null;
            var result = await UserEditDialog.ShowAsync(owner, vm.Roles.ToList(), null, f =>
            {
                form = f;
                return vm.AddUserAsync(f);
            });

            // The password shows only if the result is non-null, carries a TemporaryPassword, and
            // the save callback captured a form.
            if (result?.TemporaryPassword is { } password && form is not null)
            {
                await TemporaryPasswordDialog.ShowAsync(owner, form.Email, password);
            }
        });
    }

    private async void OnEditClicked(object? sender, RoutedEventArgs e)
    {
        var vm = this.Vm;
        var owner = this.Owner;
        if (vm is null || owner is null || (sender as Control)?.Tag is not UserRowViewModel row)
        {
            return;
        }

        // Passing the row where Add passes null is what puts the dialog in edit mode.
        await Guard(vm, () => UserEditDialog.ShowAsync(owner, vm.Roles.ToList(), row, f => vm.EditUserAsync(row, f)));
    }

    private async void OnResetPasswordClicked(object? sender, RoutedEventArgs e)
    {
        var vm = this.Vm;
        var owner = this.Owner;
        if (vm is null || owner is null || (sender as Control)?.Tag is not UserRowViewModel row)
        {
            return;
        }

        await Guard(vm, async () =>
        {
            var confirmed = await ConfirmDialog.ShowAsync(
                owner,
                "Reset password",
                $"Reset the password of {row.Email}? Their current password stops working, they are signed out everywhere, " +
                "and they must choose a new password at next sign-in.",
                "Reset password");
            if (!confirmed)
            {
                return;
            }

            var password = await vm.ResetPasswordAsync(row);
            // A null password means there is nothing to show, so no dialog opens.
            if (password is not null)
            {
                await TemporaryPasswordDialog.ShowAsync(owner, row.Email, password);
            }
        });
    }

    private async void OnToggleActiveClicked(object? sender, RoutedEventArgs e)
    {
        var vm = this.Vm;
        var owner = this.Owner;
        if (vm is null || owner is null || (sender as Control)?.Tag is not UserRowViewModel row)
        {
            return;
        }

        await Guard(vm, async () =>
        {
            // Only an active row needs confirmation; reactivating an inactive row goes straight
            // through.
            var deactivating = row.IsActive;
            if (deactivating
                && !await ConfirmDialog.ShowAsync(
                    owner,
                    "Deactivate user",
                    $"Deactivate {row.Email}? They are signed out everywhere and can't sign in until reactivated.",
                    "Deactivate"))
            {
                return;
            }

            // Flips the current state; for example, a confirmed active row is set inactive with
            // false.
            await vm.SetActiveAsync(row, !row.IsActive);
        });
    }

    private async void OnDeleteClicked(object? sender, RoutedEventArgs e)
    {
        var vm = this.Vm;
        var owner = this.Owner;
        if (vm is null || owner is null || (sender as Control)?.Tag is not UserRowViewModel row)
        {
            return;
        }

        await Guard(vm, async () =>
        {
            if (!await ConfirmDialog.ShowAsync(
                    owner,
                    "Delete user",
                    $"Permanently delete {row.Email}? Their audit history is kept. This can't be undone.",
                    "Delete"))
            {
                return;
            }

            await vm.DeleteAsync(row);
        });
    }

    /// <summary>
    /// Catches every exception from the action and writes its message to StatusText, because the
    /// calling handlers are async void and have no caller to pass an exception to.
    /// </summary>
    private static async Task Guard(UsersViewModel vm, Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            vm.StatusText = ex.Message;
        }
    }
}
