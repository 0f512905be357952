using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Grpc.Core;
using VelriNor.Console.Services;

namespace VelriNor.Console.ViewModels.Pages;

/// <summary>One computer's live thumbnail; the view starts it while the card is on screen and stops it otherwise.</summary>
public partial class ThumbnailCardViewModel : ObservableObject
{
    private readonly IThumbnailClient _thumbnails;
    private CancellationTokenSource? _watch;

    /// <summary>The latest JPEG frame; null until the computer's agent sends one.</summary>
    [ObservableProperty] private byte[]? _frame;

    public ThumbnailCardViewModel(ComputerRowViewModel computer, IThumbnailClient thumbnails)
    {
        Computer = computer;
        _thumbnails = thumbnails;
        computer.PropertyChanged += OnComputerChanged;
    }

    public ComputerRowViewModel Computer { get; }

    /// <summary>Selected for bulk actions: the computer's own flag, so list and grid agree.</summary>
    public bool IsSelected
    {
        get => Computer.IsSelected;
        set => Computer.IsSelected = value;
    }

    private void OnComputerChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ComputerRowViewModel.IsSelected))
            OnPropertyChanged(nameof(IsSelected));
    }

    public void StartWatching()
    {
        if (_watch is not null)
            return;
        _watch = new CancellationTokenSource();
        _ = WatchAsync(_watch);
    }

    public void StopWatching()
    {
        _watch?.Cancel();
        _watch = null;
    }

    private async Task WatchAsync(CancellationTokenSource watch)
    {
        try
        {
            await foreach (var jpeg in _thumbnails.WatchThumbnailAsync(Computer.ComputerId, watch.Token))
                Frame = jpeg;
        }
        catch (Exception ex) when (ex is OperationCanceledException or RpcException)
        {
        }
        // A stream that ended by itself opens again on the next StartWatching.
        if (_watch == watch)
            _watch = null;
    }
}
