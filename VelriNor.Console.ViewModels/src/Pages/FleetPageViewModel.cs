using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Grpc.Core;
using VelriNor.Console.Services;
using VelriNor.Console.ViewModels.Sessions;

namespace VelriNor.Console.ViewModels.Pages;

/// <summary>Computers and Remote sessions: one card per computer (its row and live thumbnail), kept current from
/// the directory's events while the page is shown, the bulk bar over the selected ones, and the server's refusal.</summary>
public abstract partial class FleetPageViewModel : PageViewModel
{
    private readonly IComputerDirectoryClient _directory;
    private readonly IThumbnailClient _thumbnails;
    private readonly Dictionary<string, ThumbnailCardViewModel> _cards = [];
    private CancellationTokenSource? _watch;

    [ObservableProperty] private string? _errorMessage;

    protected FleetPageViewModel(IComputerDirectoryClient directory, IThumbnailClient thumbnails, IAgentCommandClient commands)
    {
        _directory = directory;
        _thumbnails = thumbnails;
        BulkActions = new BulkActionsViewModel(commands, () => Selectable);
    }

    public BulkActionsViewModel BulkActions { get; }

    /// <summary>The computers the bulk bar may act on.</summary>
    protected abstract IEnumerable<ComputerRowViewModel> Selectable { get; }

    /// <summary>A computer joined the page (<paramref name="added"/>) or its row changed.</summary>
    protected abstract void OnCardChanged(ThumbnailCardViewModel card, bool added);

    protected ThumbnailCardViewModel? CardOf(string? computerId) =>
        computerId is not null && _cards.TryGetValue(computerId, out var card) ? card : null;

    protected static bool IsOnline(ComputerRowViewModel computer) =>
        string.Equals(computer.Status, "online", StringComparison.OrdinalIgnoreCase);

    public override async Task OnNavigatedToAsync(string? computerId)
    {
        OnNavigatedFrom();
        var watch = _watch = new CancellationTokenSource();
        try
        {
            foreach (var row in await _directory.ListComputersAsync(watch.Token))
                Take(row);
            IsLocked = false;
            ErrorMessage = null;
        }
        catch (RpcException ex)
        {
            IsLocked = SessionErrors.IsDenied(ex);
            if (!IsLocked) ErrorMessage = SessionErrors.Describe(ex);
            return;
        }
        catch (OperationCanceledException)
        {
            return;
        }
        _ = WatchAsync(watch.Token);
    }

    public override void OnNavigatedFrom()
    {
        _watch?.Cancel();
        _watch = null;
        foreach (var card in _cards.Values)
            card.StopWatching();
    }

    private async Task WatchAsync(CancellationToken ct)
    {
        // The stream ends when the connection drops; the next visit to the page opens it again.
        try
        {
            await foreach (var row in _directory.WatchEventsAsync(ct))
                Take(row);
        }
        catch (Exception ex) when (ex is OperationCanceledException or RpcException)
        {
        }
    }

    private void Take(ComputerRow row)
    {
        if (_cards.TryGetValue(row.ComputerId, out var card))
        {
            card.Computer.Update(row);
            OnCardChanged(card, added: false);
            return;
        }
        var computer = new ComputerRowViewModel(row);
        computer.PropertyChanged += OnComputerPropertyChanged;
        _cards[row.ComputerId] = card = new ThumbnailCardViewModel(computer, _thumbnails);
        OnCardChanged(card, added: true);
    }

    private void OnComputerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ComputerRowViewModel.IsSelected))
            BulkActions.Refresh();
    }
}
