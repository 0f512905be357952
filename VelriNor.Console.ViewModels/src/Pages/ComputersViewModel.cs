using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Grpc.Core;
using VelriNor.Console.Services;
using VelriNor.Console.ViewModels.Sessions;

namespace VelriNor.Console.ViewModels.Pages;

/// <summary>The Computers page: the fleet as a list or a thumbnail grid, live status, the selected computer's
/// detail and Connect.</summary>
public partial class ComputersViewModel : FleetPageViewModel
{
    private readonly IComputerDirectoryClient _directory;
    private readonly ISessionWindows _sessions;
    private CancellationTokenSource? _detailLoad;

    [ObservableProperty] private ComputerRowViewModel? _selectedComputer;
    [ObservableProperty] private bool _isGridView;
    [ObservableProperty] private bool _isLoadingDetail;
    [ObservableProperty] private ComputerDetailViewModel? _detail;

    public ComputersViewModel(IComputerDirectoryClient directory, IThumbnailClient thumbnails,
        IAgentCommandClient commands, ISessionWindows sessions) : base(directory, thumbnails, commands)
    {
        _directory = directory;
        _sessions = sessions;
    }

    public ObservableCollection<ComputerRowViewModel> Computers { get; } = [];
    public ObservableCollection<ThumbnailCardViewModel> Thumbnails { get; } = [];

    protected override IEnumerable<ComputerRowViewModel> Selectable => Computers;

    protected override void OnCardChanged(ThumbnailCardViewModel card, bool added)
    {
        // Only added cards are handled here; each one adds its row and its card to the two lists
        // together.
        if (!added)
            return;
        Computers.Add(card.Computer);
        Thumbnails.Add(card);
    }

    public override async Task OnNavigatedToAsync(string? computerId)
    {
        await base.OnNavigatedToAsync(computerId);
        // Runs after the base load so the card can be found; an unknown or null id leaves the
        // selection as it was.
        if (CardOf(computerId) is { } card)
            SelectedComputer = card.Computer;
    }

    [RelayCommand]
    private void ShowGrid() => IsGridView = true;

    [RelayCommand]
    private void ShowList() => IsGridView = false;

    [RelayCommand]
    private void SelectCard(ThumbnailCardViewModel card) => SelectedComputer = card.Computer;

    [RelayCommand]
    private void Connect()
    {
        if (SelectedComputer is { } computer)
            _sessions.OpenRemoteSession(computer.ComputerId, computer.Hostname);
    }

    /// <summary>
    /// Not awaited; LoadDetailAsync catches its own cancellation and RPC failures.
    /// </summary>
    partial void OnSelectedComputerChanged(ComputerRowViewModel? value) => _ = LoadDetailAsync(value);

    private async Task LoadDetailAsync(ComputerRowViewModel? computer)
    {
        // Cancelling the earlier load keeps a slow answer for a previous selection from
        // overwriting Detail.
        _detailLoad?.Cancel();
        Detail = null;
        if (computer is null)
            return;
        // Cancellations and RPC failures are swallowed below and leave Detail null.
        var load = _detailLoad = new CancellationTokenSource();
        IsLoadingDetail = true;
        try
        {
            var detail = await _directory.GetComputerDetailAsync(computer.ComputerId, load.Token);
            // Checked again after the await, because a newer selection may have cancelled this
            // load just as the answer arrived.
            if (!load.IsCancellationRequested)
                Detail = new ComputerDetailViewModel(detail);
        }
        catch (Exception ex) when (ex is OperationCanceledException or RpcException)
        {
        }
        finally
        {
            // Only the latest load clears the spinner; a load that was replaced leaves it to the
            // newer one.
            if (_detailLoad == load)
                IsLoadingDetail = false;
        }
    }
}
