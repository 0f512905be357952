/*
 * Code-behind for the server settings page that turns button clicks into view model calls. Most
 * handlers read the view model from DataContext and the owning Window, do nothing if either is
 * missing, ask for confirmation in a modal dialog, and only then await the matching view model
 * method. Certificate import reads the chosen file into memory before confirming and takes the
 * password afterwards. Read errors and a missing backup selection are shown through the view
 * model's ResultIsError and ResultMessage rather than thrown.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using VelriNor.Console.ViewModels.Pages;
using VelriNor.Console.Views.Controls;

namespace VelriNor.Console.Views.Pages;

public partial class ServerSettingsView : UserControl
{
    /// <summary>A server certificate PFX is a few kilobytes at most.</summary>
    private const long MaxPfxBytes = 256 * 1024;

    /// <summary>The PKCS#12 file types the certificate picker offers.</summary>
    private static readonly FilePickerFileType PfxFileType = new("Certificate with private key (PFX)")
    {
        Patterns = new[] { "*.pfx", "*.p12" },
    };

    /// <summary>Creates the view.</summary>
    public ServerSettingsView() => InitializeComponent();

    /// <summary>The page's view model, when one is bound.</summary>
    private ServerSettingsViewModel? Vm => DataContext as ServerSettingsViewModel;

    /// <summary>Top-level window, used to parent confirmation dialogs.</summary>
    private Window? Owner => TopLevel.GetTopLevel(this) as Window;

    /// <summary>
    /// Refresh only needs the view model: it shows no dialog, so it still works when the view has
    /// no owning Window.
    /// </summary>
    private async void OnRefreshClicked(object? sender, RoutedEventArgs e)
    {
        if (Vm is { } vm)
        {
            await vm.LoadAsync();
        }
    }

    private async void OnSaveNetworkAndRestartClicked(object? sender, RoutedEventArgs e)
    {
        // The dialog must be parented to a Window, so without one, or without a bound view model,
        // the click is silently ignored.
        if (Vm is not { } vm || Owner is not { } owner)
        {
            return;
        }

        var confirmed = await ConfirmDialog.ShowAsync(
            owner,
            "Save and restart",
            "Save the network settings and restart the server now? Consoles, web "
                + "sessions and agents disconnect briefly. Agents installed with a "
                + "different server port can't reconnect until they are reinstalled "
                + "with the new agent setup.",
            "Save and restart");
        // A cancelled or closed dialog leaves the network settings unsaved and the server running.
        if (!confirmed)
        {
            return;
        }

        await vm.SaveNetworkAndRestartAsync();
    }

    private async void OnRotateTokenClicked(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || Owner is not { } owner)
        {
            return;
        }

        var confirmed = await ConfirmDialog.ShowAsync(
            owner,
            "Rotate enrollment token",
            "Create a new enrollment token? Agent setups downloaded before now can no "
                + "longer enroll new computers; the agent setup is rebuilt with the new "
                + "token. Computers already enrolled keep working.",
            "Rotate token");
        if (!confirmed)
        {
            return;
        }

        await vm.RotateEnrollmentTokenAsync();
    }

    private async void OnImportCertificateClicked(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || Owner is not { } owner)
        {
            return;
        }

        // The PFX filter is offered first, but "All" lets any file be chosen, so the size and
        // format checks must not rely on the extension.
        var files = await owner.StorageProvider.OpenFilePickerAsync(
            new FilePickerOpenOptions
            {
                Title = "Choose the server certificate (PFX with private key)",
                AllowMultiple = false,
                FileTypeFilter = new[] { PfxFileType, FilePickerFileTypes.All },
            });
        // Cancelling the picker returns an empty list rather than null.
        if (files.Count == 0)
        {
            return;
        }

        byte[] pfx;
        try
        {
            // The await using disposes the file stream when the try block ends, before the
            // confirmation dialog opens.
            await using var stream = await files[0].OpenReadAsync();
            // The limit applies only to seekable streams; a non-seekable stream is copied whole.
            // Example: a 300 KB file is 307,200 bytes, which exceeds 262,144 and is rejected
            // before reading.
            if (stream.CanSeek && stream.Length > MaxPfxBytes)
            {
                vm.ResultIsError = true;
                vm.ResultMessage = "That file is too large to be a server certificate (PFX).";
                return;
            }

            using var buffer = new MemoryStream();
            await stream.CopyToAsync(buffer);
            // The bytes stay in memory, so the import does not depend on the file staying in place
            // while the dialog is open.
            pfx = buffer.ToArray();
        }
        catch (Exception ex)
        {
            // Any failure to open or copy the file ends here as a message, so it does not escape
            // the async void handler.
            vm.ResultIsError = true;
            vm.ResultMessage = "Could not read the file: " + ex.Message;
            return;
        }

        // Importing re-pins everyone: confirm, and read the typed password
        // only after the confirmation.
        var confirmed = await ConfirmDialog.ShowAsync(
            owner,
            "Import server certificate",
            $"Use {files[0].Name} as the server certificate from the next restart?"
                + "\n\nAgents trust this server by its certificate pin. Online agents receive "
                + "the new pin on their next heartbeat, so wait a minute before restarting. "
                + "Agents that are offline until then lose their connection and must be "
                + "reinstalled with the regenerated agent setup. Consoles ask to trust the "
                + "new certificate at their next sign-in.",
            "Import and re-pin agents");
        if (!confirmed)
        {
            return;
        }

        var password = PfxPassword.Text;
        // The box is cleared before the import is awaited, so if the import fails, the password
        // must be typed again.
        PfxPassword.Text = string.Empty;
        await vm.ImportCertificateAsync(pfx, password);
    }

    private async void OnRestartClicked(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || Owner is not { } owner)
        {
            return;
        }

        var confirmed = await ConfirmDialog.ShowAsync(
            owner,
            "Restart server",
            "Restart the VelriNor server now? Consoles, web sessions and agents "
                + "disconnect for a few seconds and reconnect by themselves.",
            "Restart");
        if (!confirmed)
        {
            return;
        }

        await vm.RestartAsync();
    }

    private async void OnRestoreClicked(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || Owner is not { } owner)
        {
            return;
        }

        // The selection is captured once, so the backup named in the dialog is the one passed to
        // RestoreAsync even if the selection changes while the dialog is open.
        var backup = vm.SelectedBackup;
        if (backup is null)
        {
            // With no backup selected, the error goes to the page's result message and no dialog
            // is shown.
            vm.ResultIsError = true;
            vm.ResultMessage = "Select a backup to restore first.";
            return;
        }

        // Restoring replaces all current data - the confirmation names the
        // backup explicitly.
        var message =
            $"Replace ALL current data with the backup {backup.FileName} ({backup.CreatedText})?"
            + "\n\nThe server restarts, takes a safety backup of the current data, restores "
            + "and starts again; this takes a few minutes. Everything changed since that "
            + "backup is lost (it stays in the safety backup).";
        var confirmed = await ConfirmDialog.ShowAsync(owner, "Restore database", message, "Restore and restart");
        if (!confirmed)
        {
            return;
        }

        await vm.RestoreAsync(backup);
    }
}
