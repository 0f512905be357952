namespace VelriNor.Console.Views.Controls;

using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

/// <summary>
/// Compose window for an IT/team message. All rendering lives in
/// MessageComposeDialog.axaml (converted at build time, no runtime XML parse).
/// </summary>
public partial class MessageComposeDialog: Window
{
	public MessageComposeDialog()
	{
		InitializeComponent();
	}
	/// <summary>
	/// Show the dialog over an owner window and await (title, body); null when cancelled.
	/// </summary>
	public static Task<(string Title, string Body)?> ShowAsync(Window owner, int recipientCount)
	{
		MessageComposeDialog dialog = new MessageComposeDialog();
		dialog.HeaderText.Text = $"Shown as a pop-up on {recipientCount} computer{(recipientCount == 1 ? "" : "s")}.";
		// Focus waits until the window is shown.
		dialog.Opened += (_, _) => dialog.BodyBox.Focus();

		return dialog.ShowDialog<(string Title, string Body)?>(owner);
	}
	private void OnTextChanged(object? sender, TextChangedEventArgs e)
	{
		// A whitespace-only body keeps Send disabled; the title may be empty.
		SendButton.IsEnabled = !string.IsNullOrWhiteSpace(BodyBox.Text);
	}
	private void OnSendClicked(object? sender, RoutedEventArgs e)
	{
		// Null text becomes empty, so a sent result never holds null.
		Close((TitleBox.Text ?? string.Empty, BodyBox.Text ?? string.Empty));
	}
	private void OnCancelClicked(object? sender, RoutedEventArgs e)
	{
		// Closing with the window's own close button also yields null, so callers treat both as
		// cancel.
		Close(null);
	}
}
