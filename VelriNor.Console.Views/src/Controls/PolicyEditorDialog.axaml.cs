/*
 * Shows a modal policy editor bound to an editor view model, returning the draft on save or null
 * on cancel.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using VelriNor.Console.ViewModels.Pages;

namespace VelriNor.Console.Views.Controls;

public partial class PolicyEditorDialog : Window
{
    public PolicyEditorDialog()
    {
        InitializeComponent();
    }

    public static Task<PolicyDraft?> ShowAsync(Window owner, PolicyEditorViewModel editor)
    {
        var dialog = new PolicyEditorDialog { DataContext = editor };
        // The task completes with whatever value is later passed to Close.
        return dialog.ShowDialog<PolicyDraft?>(owner);
    }

    private void OnSaveClicked(object? sender, RoutedEventArgs e)
    {
        // When CanSave is false, Save leaves the dialog open.
        if (DataContext is PolicyEditorViewModel editor && editor.CanSave)
        {
            Close(editor.ToDraft());
        }
    }

    private void OnCancelClicked(object? sender, RoutedEventArgs e)
    {
        Close(null);
    }
}
