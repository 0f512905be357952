/*
 * Passes bulk button clicks to the BulkActionsViewModel held in DataContext, asking for
 * confirmation before restart or shutdown and opening a compose dialog before a message is sent.
 * Both handlers do nothing unless DataContext is that view model and the control is inside a
 * Window.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using VelriNor.Console.ViewModels.Pages;

namespace VelriNor.Console.Views.Controls;

public partial class BulkActionBar : UserControl
{
    public BulkActionBar() => InitializeComponent();

    /// <summary>
    /// Shared by every action button, which is told apart only by its string Tag.
    /// </summary>
    private async void OnActionClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string tag } ||
            DataContext is not BulkActionsViewModel vm ||
            TopLevel.GetTopLevel(this) is not Window window)
            return;

        // Each button's Tag must spell a BulkAction member exactly, because Enum.Parse throws on
        // any other text.
        var action = Enum.Parse<BulkAction>(tag);
        // Only these two actions ask first. Lock and the USB actions run at once.
        if (action is BulkAction.Restart or BulkAction.ShutDown)
        {
            var count = vm.SelectedCount;
            var verb = BulkActionsViewModel.Describe(action);
            // The count sets the plural: 1 gives "computer", and 0 or 5 give "computers". The last
            // argument is the verb with its first letter in upper case, so Describe must return a
            // non-empty string.
            var confirmed = await ConfirmDialog.ShowAsync(
                window,
                "Confirm action",
                $"This will {verb} {count} computer{(count == 1 ? "" : "s")} immediately, without warning the people using them. Continue?",
                verb[0].ToString().ToUpperInvariant() + verb[1..]);
            if (!confirmed) return;
        }

        await vm.RunAsync(action);
    }

    private async void OnMessageClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not BulkActionsViewModel vm ||
            TopLevel.GetTopLevel(this) is not Window window)
            return;

        var composed = await MessageComposeDialog.ShowAsync(window, vm.SelectedCount);
        // When the dialog returns no value, nothing is sent.
        if (composed.HasValue)
            await vm.SendMessageAsync(composed.Value.Title, composed.Value.Body);
    }
}
