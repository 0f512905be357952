/*
 * Shows a file browser for one remote computer: a toolbar with up, refresh and upload controls, an
 * optional status line, then the current folder's entries. Every folder change and refresh goes
 * through NavigateAsync, which asks the injected file-transfer client for a listing and stores the
 * path and entries it returns. UploadAsync sends one picked file into the current folder and then
 * re-lists it. Files download through a plain link to a server route. The shared _busy flag
 * disables controls while a call runs, and Dispose cancels the token that every call is given.
 */
using VelriNor.Console.Services;
using VelriNor.Console.ViewModels.Sessions;
using VelriNor.WebPortal.Components.Shared;
using VelriNor.WebPortal.Remote;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace VelriNor.WebPortal.Components.Remote;

/// <summary>Browse a managed PC's disk: list directories, download a file, upload one.</summary>
/// <remarks>
/// Upload is capped at <see cref="MaxUploadBytes"/>; bigger files are left to the desktop app.
/// </remarks>
public class FilesPanel : ComponentBase, IDisposable
{
    /// <summary>What a browser upload is allowed to be. The desktop app uploads what it wants.</summary>
    internal const long MaxUploadBytes = 512 * 1024 * 1024;

    [Inject] private IFileTransferClient Files { get; set; } = default!;

    /// <summary>
    /// Passed to every listing and upload call and escaped into each download link.
    /// </summary>
    [EditorRequired, Parameter] public string ComputerId { get; set; } = string.Empty;

    /// <summary>
    /// Passed to the listing, the upload and the browser read stream, so cancelling it in Dispose
    /// ends whichever of these is still pending.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Empty means the top level, shown as "This PC"; while empty, Up and Upload are disabled. It
    /// holds the path the listing reports, not the one requested.
    /// </summary>
    private string _path = string.Empty;
    /// <summary>
    /// Null until the first listing finishes and renders the loading skeleton; an empty list
    /// renders "This folder is empty." instead.
    /// </summary>
    private IReadOnlyList<FileEntryData>? _entries;
    private string? _status;
    private bool _busy;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "remote-files");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "remote-files-bar");

        builder.OpenElement(4, "button");
        builder.AddAttribute(5, "type", "button");
        builder.AddAttribute(6, "class", "btn btn-ghost btn-icon btn-sm");
        builder.AddAttribute(7, "aria-label", "Up one folder");
        // At the top level there is no parent to go to, so the button is disabled there as well as
        // during a call.
        builder.AddAttribute(8, "disabled", _path.Length == 0 || _busy);
        builder.AddAttribute(9, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateAsync(RemoteFiles.Parent(_path))));
        builder.OpenComponent<Icon>(10);
        builder.AddComponentParameter(11, "Path", "M12 19V5m0 0l-6 6m6-6l6 6");
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(12, " ");

        builder.OpenElement(13, "span");
        builder.AddAttribute(14, "class", "remote-files-path mono");
        builder.AddAttribute(15, "title", _path);
        builder.AddContent(16, _path.Length == 0 ? "This PC" : _path);
        builder.CloseElement();

        builder.AddMarkupContent(17, " ");

        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "type", "button");
        builder.AddAttribute(20, "class", "btn btn-ghost btn-icon btn-sm");
        builder.AddAttribute(21, "aria-label", "Refresh");
        builder.AddAttribute(22, "disabled", _busy);
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateAsync(_path)));
        builder.OpenComponent<Icon>(24);
        builder.AddComponentParameter(25, "Path", "M20 11a8.1 8.1 0 0 0-15.5-2M4 5v4h4M4 13a8.1 8.1 0 0 0 15.5 2M20 19v-4h-4");
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(26, " ");

        builder.OpenElement(27, "label");
        // Only the label's look changes here; the file input itself is disabled at parameter 36
        // below. When enabled, null is appended and the class just ends in a space.
        builder.AddAttribute(28, "class",
            "btn btn-secondary btn-sm remote-files-upload " + (_path.Length == 0 || _busy ? "is-disabled" : null));
        builder.AddAttribute(29, "title", "Upload to this folder");
        builder.OpenComponent<Icon>(30);
        builder.AddComponentParameter(31, "Path", "M12 15V4m0 0L7.5 8.5M12 4l4.5 4.5M5 20h14");
        builder.CloseComponent();
        builder.AddMarkupContent(32, " Upload ");
        builder.OpenComponent<InputFile>(33);
        // The input is hidden visually, and a click on the enclosing label opens the browser's
        // file picker.
        builder.AddComponentParameter(34, "class", "sr-only");
        builder.AddComponentParameter(35, "OnChange",
            EventCallback.Factory.Create<InputFileChangeEventArgs>(this, UploadAsync));
        builder.AddComponentParameter(36, "disabled", _path.Length == 0 || _busy);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();

        if (_status != null)
        {
            builder.OpenElement(37, "p");
            builder.AddAttribute(38, "class", "field-hint");
            builder.AddAttribute(39, "role", "status");
            builder.AddContent(40, _status);
            builder.CloseElement();
        }

        if (_entries == null)
        {
            builder.AddMarkupContent(41, "<div class=\"skeleton skeleton-rows\" aria-label=\"Loading files\"></div>");
        }
        else if (_entries.Count == 0)
        {
            builder.AddMarkupContent(42, "<p class=\"muted\">This folder is empty.</p>");
        }
        else
        {
            builder.OpenElement(43, "ul");
            builder.AddAttribute(44, "class", "remote-files-list");
            foreach (FileEntryData entry in _entries)
            {
                // Built per entry so a folder button can navigate to it and a file link can name
                // it in the download URL.
                string full = RemoteFiles.Combine(_path, entry.Name);
                builder.OpenElement(45, "li");
                // Keyed by name so rows keep their identity when the list is re-sorted or
                // refreshed.
                builder.SetKey(entry.Name);
                if (entry.IsDirectory)
                {
                    builder.OpenElement(46, "button");
                    builder.AddAttribute(47, "type", "button");
                    builder.AddAttribute(48, "class", "remote-files-item");
                    builder.AddAttribute(49, "disabled", _busy);
                    builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateAsync(full)));
                    builder.OpenComponent<Icon>(51);
                    builder.AddComponentParameter(52, "Path",
                        "M4 5a2 2 0 0 1 2-2h4l2 2h6a2 2 0 0 1 2 2v9a2 2 0 0 1-2 2H6a2 2 0 0 1-2-2z");
                    builder.CloseComponent();
                    builder.OpenElement(53, "span");
                    builder.AddAttribute(54, "class", "remote-files-name");
                    builder.AddContent(55, entry.Name);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(56, "a");
                    builder.AddAttribute(57, "class", "remote-files-item");
                    // File links are not disabled while busy, because a download is a separate
                    // browser request and does not use this component's state.
                    builder.AddAttribute(58, "href", DownloadHref(full));
                    builder.AddAttribute(59, "download", entry.Name);
                    builder.AddAttribute(60, "title", "Download " + entry.Name);
                    builder.OpenComponent<Icon>(61);
                    builder.AddComponentParameter(62, "Path",
                        "M14 3v4a1 1 0 0 0 1 1h4M6 21a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h8l5 5v11a2 2 0 0 1-2 2z");
                    builder.CloseComponent();
                    builder.OpenElement(63, "span");
                    builder.AddAttribute(64, "class", "remote-files-name");
                    builder.AddContent(65, entry.Name);
                    builder.CloseElement();
                    builder.AddMarkupContent(66, " ");
                    builder.OpenElement(67, "span");
                    builder.AddAttribute(68, "class", "remote-files-size mono");
                    builder.AddContent(69, RemoteFiles.Size(entry.SizeBytes));
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The first listing is at the top level, with an empty path.
    /// </summary>
    protected override Task OnInitializedAsync() => NavigateAsync(string.Empty);

    /// <summary>Download from the framework route, never a Blazor download stream.</summary>
    private string DownloadHref(string fullPath) =>
        "/portal/files/{computerId}".TrimStart('/').Replace("{computerId}", Uri.EscapeDataString(ComputerId)) +
        "?path=" + Uri.EscapeDataString(fullPath);

    /// <summary>Navigate and refresh. Directories first, then a case-insensitive name sort.</summary>
    private async Task NavigateAsync(string path)
    {
        _busy = true;
        // Clearing the status here is why UploadAsync saves its own message before refreshing.
        _status = null;
        try
        {
            // Handlers run through EventCallback, so the component renders at this await with
            // controls disabled and again once the method ends.
            var listing = await Files.ListDirectoryAsync(ComputerId, path, _cts.Token);

            _path = listing.Path;
            // Folders come first because true sorts after false and the order is descending. For
            // example, "b.txt", "Docs" and folder "a" become a, Docs, b.txt.
            _entries = listing.Entries
                .OrderByDescending(e => e.IsDirectory)
                .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (OperationCanceledException)
        {
            // The component went away mid-call.
        }
        catch (Exception exception)
        {
            // A failed refresh keeps the last entries and path; a failed first load gets an empty
            // list so the skeleton does not stay up.
            _entries ??= [];
            _status = $"Couldn't open the folder: {SessionErrors.Describe(exception)}";
        }
        finally
        {
            // Runs on cancellation too, so the controls never stay disabled.
            _busy = false;
        }
    }

    /// <summary>Upload into the current folder. Refuses an invalid name and an oversized file up front.</summary>
    private async Task UploadAsync(InputFileChangeEventArgs e)
    {
        // The file's name is supplied by the browser. GetFileName drops any directory part; a ':'
        // would address an NTFS alternate data stream on Windows, and "." and ".." are no file names.
        string name = Path.GetFileName(e.File.Name);
        // A name that ends in a separator comes back empty from GetFileName and is refused here.
        if (name.Length == 0 || name.Contains(':') || name is "." or "..")
        {
            _status = "That file name can't be used on Windows.";
            return;
        }

        // Checked before opening a stream. The cap is 536,870,912 bytes, so a 600 MB file stops
        // here with a status message.
        if (e.File.Size > MaxUploadBytes)
        {
            _status = $"Files over {RemoteFiles.Size(MaxUploadBytes)} need the desktop app.";
            return;
        }

        _busy = true;
        _status = $"Uploading {name}…";
        try
        {
            // The same cap is passed again, so the stream cannot deliver more than the limit even
            // if the reported size is low. It is disposed once the upload call returns or throws.
            await using var content = e.File.OpenReadStream(MaxUploadBytes, _cts.Token);
            (bool success, string message) = await Files.UploadFileAsync(
                ComputerId, RemoteFiles.Combine(_path, name), content, _cts.Token);
            _status = success ? $"Uploaded {name}." : $"Upload failed: {message}";
        }
        catch (OperationCanceledException)
        {
            // Skips the refresh because the component is going away; the finally still clears
            // _busy.
            return;
        }
        catch (Exception exception)
        {
            _status = $"Upload failed: {SessionErrors.Describe(exception)}";
        }
        finally
        {
            _busy = false;
        }

        // Refresh, but keep the result visible — NavigateAsync clears the banner that reports it.
        string? result = _status;
        await NavigateAsync(_path);
        // If the refresh failed, its own error message is kept in place of the upload result.
        _status ??= result;
    }

    public void Dispose() => _cts.Cancel();
}
