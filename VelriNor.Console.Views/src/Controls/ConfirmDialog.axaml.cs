/*
 * Asks the user to confirm in a modal window over an owner window. The button handlers close it
 * with true or false, and that value becomes the result of the returned task.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace VelriNor.Console.Views.Controls;

public partial class ConfirmDialog : Window
{
    public ConfirmDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Shows a modal confirm dialog and returns true if the user confirms.
    /// </summary>
    public static Task<bool> ShowAsync(Window owner, string title, string message, string confirmLabel = "Confirm")
    {
        var dialog = new ConfirmDialog
        {
            Title = title,
            MessageText = { Text = message }
        };
        dialog.ConfirmButton.Content = confirmLabel;
        return dialog.ShowDialog<bool>(owner);
    }

    /// <summary>
    /// Closing the window without a result, such as from the title bar, gives the task bool's
    /// default value, false.
    /// </summary>
    private void OnConfirmClicked(object? sender, RoutedEventArgs e) => Close(true);
    private void OnCancelClicked(object? sender, RoutedEventArgs e) => Close(false);
}
