/*
 * Routes pointer presses on session cards to the parent view model's connect, chat and call
 * commands, and starts or stops each live thumbnail's watching as it enters or leaves view. Scroll
 * and layout events both rerun one visibility pass, which finds LiveThumbnail controls under
 * CardItems, maps their bounds into CardScroll's coordinates and tests them against the visible
 * area.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using VelriNor.Console.ViewModels.Pages;
using VelriNor.Console.Views.Controls;

namespace VelriNor.Console.Views.Pages;

public partial class RemoteSessionsView : UserControl
{
    public RemoteSessionsView()
    {
        InitializeComponent();
    }

    private void OnCardPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Does nothing unless the card carries a ThumbnailCardViewModel and this view's
        // DataContext is a RemoteSessionsViewModel.
        if (sender is StyledElement { DataContext: ThumbnailCardViewModel vm } &&
            DataContext is RemoteSessionsViewModel parent)
        {
            parent.ConnectCommand.Execute(vm);
        }
    }

    private void OnCardConnectPressed(object? sender, PointerPressedEventArgs e)
    {
        // Marking the press handled keeps it from bubbling on to handlers that skip handled
        // presses.
        e.Handled = true;
        if (sender is StyledElement { DataContext: ThumbnailCardViewModel vm } &&
            DataContext is RemoteSessionsViewModel parent)
        {
            parent.ConnectCommand.Execute(vm);
        }
    }

    private void OnCardChatPressed(object? sender, PointerPressedEventArgs e)
    {
        e.Handled = true;
        if (sender is StyledElement { DataContext: ThumbnailCardViewModel vm } &&
            DataContext is RemoteSessionsViewModel parent)
        {
            parent.ChatCommand.Execute(vm);
        }
    }

    private void OnCardCallPressed(object? sender, PointerPressedEventArgs e)
    {
        e.Handled = true;
        if (sender is StyledElement { DataContext: ThumbnailCardViewModel vm } &&
            DataContext is RemoteSessionsViewModel parent)
        {
            parent.CallCommand.Execute(vm);
        }
    }

    private void OnCardScrollChanged(object? sender, ScrollChangedEventArgs e) =>
        UpdateVisibleThumbnails();

    private void OnCardLayoutUpdated(object? sender, System.EventArgs e) =>
        UpdateVisibleThumbnails();

    private void UpdateVisibleThumbnails()
    {
        var scroll = CardScroll;
        var items = CardItems;
        if (scroll is null || items is null)
            return;
        // While the scroller is hidden the pass returns early, leaving each thumbnail's watching
        // as it was.
        if (!scroll.IsEffectivelyVisible)
            return;

        // The origin is zeroed because thumbnail bounds are mapped into the scroller's own space;
        // a 600-high scroller gives a viewport of 0 to 600, so a thumbnail mapped to y 900 is out
        // of view and stops watching.
        var viewport = scroll.Bounds.WithX(0).WithY(0);
        foreach (var thumb in FindLiveThumbnails(items))
        {
            bool inView;
            var transform = thumb.TransformToVisual(scroll);
            // A null transform means no shared visual tree with the scroller, so it counts as out
            // of view.
            if (transform is null) { inView = false; }
            else
            {
                var localBounds = new Rect(thumb.Bounds.Size);
                var bounds = localBounds.TransformToAABB(transform.Value);
                inView = viewport.Intersects(bounds);
            }

            if (thumb.DataContext is ThumbnailCardViewModel vm)
            {
                if (inView) vm.StartWatching();
                else       vm.StopWatching();
            }
        }
    }

    private static IEnumerable<LiveThumbnail> FindLiveThumbnails(Avalonia.Visual root)
    {
        // Depth-first search that stops descending at each LiveThumbnail it finds.
        foreach (var child in root.GetVisualChildren())
        {
            if (child is LiveThumbnail thumb)
                yield return thumb;
            else
                foreach (var nested in FindLiveThumbnails(child))
                    yield return nested;
        }
    }
}
