using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelriNor.Console.ViewModels.Shell;

/// <summary>A chat message shown over the page's corner until it is dismissed or opened.</summary>
public partial class MessageToastViewModel : ObservableObject
{
    private readonly Action<MessageToastViewModel> _dismiss;
    private readonly Action<MessageToastViewModel> _open;

    public MessageToastViewModel(string computerId, string title, string body,
        Action<MessageToastViewModel> dismiss, Action<MessageToastViewModel> open)
    {
        ComputerId = computerId;
        Title = title;
        Body = body;
        _dismiss = dismiss;
        _open = open;
    }

    public string ComputerId { get; }
    public string Title { get; }
    public string Body { get; }

    [RelayCommand]
    private void Dismiss() => _dismiss(this);

    [RelayCommand]
    private void Open() => _open(this);
}

/// <summary>The toasts on screen, newest last; the oldest goes when there are too many.</summary>
public class MessageToastsViewModel
{
    public const int MaxShown = 3;

    public ObservableCollection<MessageToastViewModel> Items { get; } = [];

    public void Add(MessageToastViewModel toast)
    {
        Items.Add(toast);
        while (Items.Count > MaxShown)
            Items.RemoveAt(0);
    }
}
