/*
 * Renders a search trigger button and, once it is opened, a modal palette that filters a held list
 * of computers by hostname or IP address and navigates to the chosen one. Opening the palette
 * resets the query and the highlight, and fetches the list from the directory client only when
 * none is held or the held one is older than the cache window. Results is recomputed from
 * _computers and _query on each render and each key press, so the filter, the highlighted index
 * and the rendered options come from the same data. Focus moves to the input in the render after
 * opening, and Escape, the scrim, Enter or a click on an option closes the palette.
 */
using VelriNor.Console.Services;
using VelriNor.WebPortal.Components.Shared;
using Grpc.Core;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace VelriNor.WebPortal.Components.Layout;

/// <summary>
/// Quick-jump search for computers, opened from the search trigger.
///
/// The list loads once per cache window and filtering happens locally.
/// </summary>
public class ComputerSearch : ComponentBase
{
    /// <summary>
    /// Text typed into the palette input; when it is empty, every held computer matches.
    /// </summary>
    string _query = string.Empty;
    /// <summary>
    /// Caps the palette at eight options, so a broad query shows only the first eight hostnames in
    /// sort order.
    /// </summary>
    const int MaxResults = 8;
    const string SearchIcon = "M3 10a7 7 0 1 0 14 0a7 7 0 1 0-14 0m18 11l-6-6";

    [Inject] NavigationManager Navigation { get; set; } = default!;
    [Inject] IComputerDirectoryClient Directory { get; set; } = default!;

    /// <summary>
    /// Set by the element capture while the palette is rendered, and used to focus the input after
    /// opening.
    /// </summary>
    ElementReference _input;
    bool _open;
    /// <summary>
    /// Set on opening and cleared by the first render that focuses the input, so later renders
    /// leave focus alone.
    /// </summary>
    bool _focusPending;
    /// <summary>
    /// Index into Results of the highlighted option; it is reset to 0 whenever the query changes or
    /// the palette opens.
    /// </summary>
    int _selected;

    /// <summary>
    /// Message shown in place of the results when the last load failed; it takes priority over both
    /// the loading state and the list.
    /// </summary>
    string? _error;

    /// <summary>
    /// Age after which opening the palette fetches again: opened 45 seconds after a load it reuses
    /// the list, and opened 61 seconds after a load it reloads.
    /// </summary>
    static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Null until the first successful load, which is what shows the Loading state; after a failed
    /// reload it keeps the earlier list.
    /// </summary>
    private IReadOnlyList<ComputerRow>? _computers;
    private DateTimeOffset _loadedAt;

    /// <summary>
    /// An empty query keeps every computer; otherwise a case-insensitive substring of the hostname
    /// or the IP address matches, so "10.0." or "WEB" both work. Matches are sorted by hostname
    /// ignoring case and cut to MaxResults.
    /// </summary>
    List<ComputerRow> Results =>
        (_computers ?? Array.Empty<ComputerRow>())
        .Where(computer => _query.Length == 0
            || computer.Hostname.Contains(_query, StringComparison.OrdinalIgnoreCase)
            || computer.IpAddress.Contains(_query, StringComparison.OrdinalIgnoreCase))
        .OrderBy(computer => computer.Hostname, StringComparer.OrdinalIgnoreCase)
        .Take(MaxResults)
        .ToList();

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer can match frames between renders; the
    /// trigger button is emitted on every render, and the palette only while it is open.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "search-trigger");
        builder.AddAttribute(3, "data-bradanex-search-trigger");
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAsync));
        builder.AddAttribute(5, "aria-haspopup", "dialog");
        builder.OpenComponent<Icon>(6);
        builder.AddComponentParameter(7, "Path", SearchIcon);
        builder.CloseComponent();
        builder.AddMarkupContent(8, "\n");
        builder.AddMarkupContent(9, "<span class=\"search-trigger-text\">Search computers…</span>\n");
        builder.AddMarkupContent(10, "<kbd class=\"kbd\">Ctrl K</kbd>");
        builder.CloseElement();

        if (!_open)
        {
            return;
        }

        // Computed once here so the active-descendant id and the option list use the same filtered
        // list.
        var results = Results;

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "palette-scrim");
        // Clicking the scrim outside the dialog closes the palette.
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddAttribute(14, "aria-hidden", "true");
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n");

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "palette card");
        builder.AddAttribute(18, "role", "dialog");
        builder.AddAttribute(19, "aria-modal", "true");
        builder.AddAttribute(20, "aria-label", "Search computers");
        // Key presses in the input bubble up to the dialog, so arrow navigation, Enter and Escape
        // are handled here rather than on the input.
        builder.AddAttribute(21, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDownAsync));

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "palette-input");
        builder.OpenComponent<Icon>(24);
        builder.AddComponentParameter(25, "Path", SearchIcon);
        builder.CloseComponent();
        builder.AddMarkupContent(26, "\n");
        builder.OpenElement(27, "input");
        builder.AddAttribute(28, "class", "input input-bare");
        builder.AddAttribute(29, "type", "search");
        builder.AddAttribute(30, "placeholder", "Hostname or IP address");
        builder.AddAttribute(31, "autocomplete", "off");
        builder.AddAttribute(32, "role", "combobox");
        builder.AddAttribute(33, "aria-expanded", "true");
        builder.AddAttribute(34, "aria-controls", "palette-results");
        builder.AddAttribute(35, "aria-autocomplete", "list");
        // A null value makes the renderer drop the attribute, so it points at an option id only
        // when options exist.
        builder.AddAttribute(36, "aria-activedescendant", results.Count > 0 ? $"palette-option-{_selected}" : null);
        builder.AddAttribute(37, "aria-label", "Search computers");
        builder.AddAttribute(38, "value", BindConverter.FormatValue(_query));
        // Each keystroke updates the query and moves the highlight back to the first option, since
        // the previous index may not exist in the new list.
        builder.AddAttribute(39, "oninput", EventCallback.Factory.CreateBinder(this, value =>
        {
            _query = value;
            ResetSelection();
        }, _query));
        // Marks value as written by the oninput binder, the same pairing the bind directive
        // produces, so the renderer keeps the element's value in step with _query.
        builder.SetUpdatesAttributeName("value");
        builder.AddElementReferenceCapture(40, reference => _input = reference);
        builder.CloseElement();
        builder.AddMarkupContent(41, "\n");
        builder.AddMarkupContent(42, "<kbd class=\"kbd\">Esc</kbd>");
        builder.CloseElement();
        builder.AddMarkupContent(43, "\n");

        builder.OpenElement(44, "ul");
        builder.AddAttribute(45, "class", "palette-results");
        builder.AddAttribute(46, "id", "palette-results");
        builder.AddAttribute(47, "role", "listbox");
        builder.AddAttribute(48, "aria-label", "Computers");
        // An error wins over everything, a null list means the first load has not finished, then
        // comes the no-match message, and otherwise the options.
        if (_error is not null)
        {
            builder.OpenElement(49, "li");
            builder.AddAttribute(50, "class", "palette-empty");
            builder.AddAttribute(51, "role", "presentation");
            builder.AddContent(52, _error);
            builder.CloseElement();
        }
        else if (_computers is null)
        {
            builder.AddMarkupContent(53, "<li class=\"palette-empty\" role=\"presentation\">Loading…</li>");
        }
        else if (results.Count == 0)
        {
            builder.OpenElement(54, "li");
            builder.AddAttribute(55, "class", "palette-empty");
            builder.AddAttribute(56, "role", "presentation");
            builder.AddMarkupContent(57, "No computers match “");
            // The query goes in as text content so any typed markup is escaped, while the
            // surrounding quotes are static markup.
            builder.AddContent(58, _query);
            builder.AddMarkupContent(59, "”.");
            builder.CloseElement();
        }
        else
        {
            // Each option reuses sequence numbers 60 to 79, and the ids palette-option-0 upward
            // line up with the indexes held in _selected and used by aria-activedescendant.
            for (var index = 0; index < results.Count; index++)
            {
                var computer = results[index];
                var selected = index == _selected;
                builder.OpenElement(60, "li");
                builder.AddAttribute(61, "id", $"palette-option-{index}");
                builder.AddAttribute(62, "role", "option");
                builder.AddAttribute(63, "aria-selected", selected ? "true" : "false");
                builder.AddAttribute(64, "class", "palette-option " + (selected ? "is-selected" : null));
                // computer is declared inside the loop, so each click handler captures its own
                // row.
                builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Go(computer)));
                builder.OpenComponent<StatusDot>(66);
                builder.AddComponentParameter(67, "Status", computer.Status);
                builder.CloseComponent();
                builder.AddMarkupContent(68, "\n");
                builder.OpenElement(69, "span");
                builder.AddAttribute(70, "class", "palette-host");
                builder.AddContent(71, computer.Hostname);
                builder.CloseElement();
                builder.AddMarkupContent(72, "\n");
                builder.OpenElement(73, "span");
                builder.AddAttribute(74, "class", "palette-meta mono");
                builder.AddContent(75, computer.IpAddress);
                builder.CloseElement();
                builder.AddMarkupContent(76, "\n");
                builder.OpenElement(77, "span");
                builder.AddAttribute(78, "class", "palette-meta");
                builder.AddContent(79, computer.OsName);
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Resets the query and highlight on each opening, then loads only if the cache is empty or
    /// stale. Because this runs as an event callback, the palette renders after the synchronous
    /// part, showing Loading on a first load, and renders again when the fetch finishes.
    /// </summary>
    async Task OpenAsync()
    {
        _open = true;
        _focusPending = true;
        _query = string.Empty;
        _selected = 0;

        if (_computers is null || DateTimeOffset.UtcNow - _loadedAt > CacheFor)
        {
            try
            {
                // Clearing the error first lets a retry show the list again if it succeeds.
                _error = null;
                _computers = await Directory.ListComputersAsync(default);
                // Stamped only on success, so after a failure the next opening tries the fetch
                // again.
                _loadedAt = DateTimeOffset.UtcNow;
            }
            catch (RpcException exception)
            {
                // Only gRPC failures become a message: a denied permission gets its own wording,
                // and any other status gets the generic one. Other exception types are not caught
                // here.
                _error = exception.StatusCode == StatusCode.PermissionDenied
                    ? "You can't view computers."
                    : "Couldn't load computers.";
            }
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Focus is attempted only in the render after opening, when the input exists and _input
        // holds its reference.
        if (_focusPending && _open)
        {
            // Cleared before awaiting so a render during the focus call does not try again.
            _focusPending = false;
            await Microsoft.AspNetCore.Components.ElementReferenceExtensions.FocusAsync(_input);
        }
    }

    void ResetSelection()
    {
        _selected = 0;
    }

    void Close()
    {
        _open = false;
    }

    /// <summary>
    /// Closes first, then navigates relative to the base URI; EscapeDataString keeps the id a
    /// single path segment, so an id of "a/b" becomes "computers/a%2Fb".
    /// </summary>
    private void Go(ComputerRow computer)
    {
        _open = false;
        Navigation.NavigateTo($"computers/{Uri.EscapeDataString(computer.ComputerId)}");
    }

    /// <summary>
    /// Works on a freshly computed Results so the wrap-around uses the count the user sees. Other
    /// keys fall through and leave the state unchanged.
    /// </summary>
    Task OnKeyDownAsync(KeyboardEventArgs e)
    {
        var results = Results;
        switch (e.Key)
        {
            case "Escape":
                Close();
                break;
            case "ArrowDown":
                if (results.Count > 0)
                {
                    // With 5 results, Down from index 4 wraps to (4 + 1) % 5 = 0.
                    _selected = (_selected + 1) % results.Count;
                }
                break;
            case "ArrowUp":
                if (results.Count > 0)
                {
                    // Adding Count before the modulo avoids a negative index: Up from 0 with 5
                    // results gives (0 - 1 + 5) % 5 = 4.
                    _selected = (_selected - 1 + results.Count) % results.Count;
                }
                break;
            case "Enter":
                if (results.Count > 0)
                {
                    // Math.Min keeps a highlight past the end of the list inside range by picking
                    // the last option.
                    Go(results[Math.Min(_selected, results.Count - 1)]);
                }
                break;
        }

        return Task.CompletedTask;
    }
}
