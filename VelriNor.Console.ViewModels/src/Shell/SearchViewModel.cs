using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Grpc.Core;
using VelriNor.Console.Services;

namespace VelriNor.Console.ViewModels.Shell;

/// <summary>
/// The header's quick search for computers by name or address. The list loads once per cache window
/// and is filtered here; ↑/↓ move the highlight and Enter opens the highlighted computer.
/// </summary>
public partial class SearchViewModel : ObservableObject
{
    private const int MaxResults = 8;
    private static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(60);

    private readonly IComputerDirectoryClient _directory;
    private readonly Action<SearchResultViewModel> _open;
    private IReadOnlyList<ComputerRow>? _computers;
    private DateTimeOffset _loadedAt;
    /// <summary>
    /// This is raised by every refresh. A refresh whose number is no longer current drops its
    /// results.
    /// </summary>
    private int _version;

    [ObservableProperty] private string? _query;
    [ObservableProperty] private string? _statusText;
    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private SearchResultViewModel? _highlightedResult;

    public SearchViewModel(IComputerDirectoryClient directory, Action<SearchResultViewModel> open)
    {
        _directory = directory;
        _open = open;
    }

    public ObservableCollection<SearchResultViewModel> Results { get; } = [];

    /// <summary>
    /// Every change of the query starts a refresh without waiting for it. The version check sorts
    /// out the order.
    /// </summary>
    partial void OnQueryChanged(string? value) => _ = RefreshAsync();

    partial void OnHighlightedResultChanged(SearchResultViewModel? oldValue, SearchResultViewModel? newValue)
    {
        // At most one result has IsHighlighted set: the one in HighlightedResult.
        if (oldValue is not null) oldValue.IsHighlighted = false;
        if (newValue is not null) newValue.IsHighlighted = true;
    }

    /// <summary>Fills the results for the current query; a newer query's refresh wins over an older one.</summary>
    public async Task RefreshAsync()
    {
        var version = ++_version;
        var query = Query?.Trim() ?? string.Empty;
        // An empty query clears and closes the list without loading anything.
        if (query.Length == 0)
        {
            Show([], null);
            IsOpen = false;
            return;
        }

        string? error = null;
        // The list is reloaded when none is loaded yet or it is more than 60 seconds old.
        if (_computers is null || DateTimeOffset.UtcNow - _loadedAt > CacheFor)
        {
            StatusText = "Searching…";
            IsOpen = true;
            try
            {
                // _loadedAt moves only on success. After a failure the next keystroke tries again,
                // and any older list is still filtered, with the error shown.
                _computers = await _directory.ListComputersAsync();
                _loadedAt = DateTimeOffset.UtcNow;
            }
            catch (RpcException ex)
            {
                // A licence refusal says why; other failures stay short.
                error = ex.StatusCode switch
                {
                    StatusCode.PermissionDenied => "You can't view computers.",
                    StatusCode.FailedPrecondition => ex.Status.Detail,
                    _ => "Couldn't load computers.",
                };
            }
        }
        // A newer query started while this one was loading, and that refresh shows its own
        // results.
        if (version != _version)
            return;

        // This keeps case-insensitive substring matches on the name or the address, sorted by
        // name, at most 8 of them.
        var found = (_computers ?? [])
            .Where(c => c.Hostname.Contains(query, StringComparison.OrdinalIgnoreCase)
                || c.IpAddress.Contains(query, StringComparison.OrdinalIgnoreCase))
            .OrderBy(c => c.Hostname, StringComparer.OrdinalIgnoreCase)
            .Take(MaxResults)
            .ToList();
        // A load error takes the place of "No computers match."
        Show(found, error ?? (found.Count == 0 ? "No computers match." : null));
        IsOpen = true;
    }

    private void Show(IReadOnlyList<ComputerRow> found, string? status)
    {
        Results.Clear();
        foreach (var computer in found)
        {
            // The variable is declared before it is assigned so the command's lambda can capture
            // it. The lambda runs only when invoked, by which time result is set.
            SearchResultViewModel? result = null;
            var category = string.Join(" · ", new[] { $"{computer.OsName} {computer.OsVersion}".Trim(), computer.IpAddress }.Where(s => s.Length > 0));
            result = new SearchResultViewModel(computer.ComputerId, computer.Hostname, computer.Status, category,
                new RelayCommand(() => SelectResult(result!)));
            Results.Add(result);
        }
        HighlightedResult = Results.FirstOrDefault();
        StatusText = status;
    }

    public void Highlight(int delta)
    {
        if (Results.Count == 0)
            return;
        // With no highlight the index is -1, so moving down picks the first result.
        var index = HighlightedResult is null ? -1 : Results.IndexOf(HighlightedResult);
        // The index is clamped, not wrapped: moving past either end stays on the end result.
        HighlightedResult = Results[Math.Clamp(index + delta, 0, Results.Count - 1)];
    }

    public void SelectResult(SearchResultViewModel result)
    {
        IsOpen = false;
        _open(result);
    }

    /// <summary>Forgets the query and the loaded list (another operator may sign in next).</summary>
    public void Reset()
    {
        // Setting Query to null starts a refresh, which clears the results and closes the list.
        _computers = null;
        Query = null;
    }
}
