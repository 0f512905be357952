using Avalonia.Controls;
using Avalonia.Interactivity;

namespace VelriNor.Console.Views.Controls;

/// <summary>Shows a user's temporary password once, after adding the user or resetting their password.</summary>
public partial class TemporaryPasswordDialog : Window
{
    public TemporaryPasswordDialog()
    {
        InitializeComponent();
    }

    public static Task ShowAsync(Window owner, string email, string password)
    {
        var dialog = new TemporaryPasswordDialog
        {
            MessageText = { Text = $"Give {email} this temporary password:" },
            PasswordText = { Text = password },
        };
        return dialog.ShowDialog(owner);
    }

    private void OnDoneClicked(object? sender, RoutedEventArgs e) => Close();
}
