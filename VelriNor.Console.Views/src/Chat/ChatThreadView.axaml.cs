/*
 * Keeps a chat message list scrolled to the newest message, loads older messages when the user
 * scrolls up to the top, and sends on Enter. Each DataContext change moves the collection-change
 * subscription to the new conversation view model and schedules a scroll to the end. After an
 * older-page load, the scroll offset is shifted by the growth in content height so the visible
 * messages stay in place.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Threading;
using VelriNor.Console.ViewModels.Chat;

namespace VelriNor.Console.Views.Chat;

public partial class ChatThreadView : UserControl
{
    private ChatConversationViewModel? _viewModel;
    private bool _loadingOlder;

    public ChatThreadView()
    {
        InitializeComponent();

        // Unsubscribing from the previous view model first stops an old conversation's message
        // changes from scrolling this view.
        DataContextChanged += (_, _) =>
        {
            if (_viewModel is not null)
            {
                _viewModel.Messages.CollectionChanged -= OnMessagesChanged;
            }

            _viewModel = DataContext as ChatConversationViewModel;

            if (_viewModel is not null)
            {
                _viewModel.Messages.CollectionChanged += OnMessagesChanged;
                ScrollToEndLater();
            }
        };
    }

    private void OnMessagesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Only additions at the tail scroll. With 10 messages, an add at index 9 passes 9 >= 9,
        // while an insert at index 0 does not.
        if (e.Action is System.Collections.Specialized.NotifyCollectionChangedAction.Add
            && _viewModel is not null
            && e.NewStartingIndex >= _viewModel.Messages.Count - 1)
        {
            ScrollToEndLater();
        }
    }

    private void ScrollToEndLater()
    {
        // Background priority lets layout run first, so the scroll reaches the newly added items.
        Dispatcher.UIThread.Post(() => Scroller.ScrollToEnd(), DispatcherPriority.Background);
    }

    private async void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (_loadingOlder)
        {
            return;
        }

        // Only react when the user scrolled up (negative Y delta).
        if (e.OffsetDelta.Y >= 0)
        {
            return;
        }

        // Within 4 pixels of the top counts as at the top.
        if (Scroller.Offset.Y > 4)
        {
            return;
        }

        if (_viewModel is not { HasMore: true, IsLoading: false })
        {
            return;
        }

        // This flag blocks a second load from scroll events raised while the load is awaited.
        _loadingOlder = true;

        try
        {
            var extentBefore = Scroller.Extent.Height;
            await _viewModel.LoadOlderCommand.ExecuteAsync(null);

            Dispatcher.UIThread.Post(() =>
            {
                // If the extent was 1000 before and 1600 after, the offset grows by 600, keeping
                // the same message in view.
                var delta = Scroller.Extent.Height - extentBefore;
                Scroller.Offset = new Avalonia.Vector(Scroller.Offset.X, Scroller.Offset.Y + delta);
            }, DispatcherPriority.Background);
        }
        finally
        {
            _loadingOlder = false;
        }
    }

    private void OnInputKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && !e.KeyModifiers.HasFlag(KeyModifiers.Shift) && _viewModel is not null)
        {
            // The key is marked handled even when sending can't execute, so a plain Enter goes no
            // further, while Shift+Enter passes through.
            e.Handled = true;
            if (_viewModel.SendCommand.CanExecute(null))
            {
                _viewModel.SendCommand.Execute(null);
            }
        }
    }
}
