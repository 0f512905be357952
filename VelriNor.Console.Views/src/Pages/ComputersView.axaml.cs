/*
 * Code-behind for a page of computer thumbnail cards. It opens a modal setup dialog, forwards card
 * presses to the page view model's select command, and starts or stops each card's watching
 * depending on whether its thumbnail overlaps the scroll viewport. Visibility is rechecked after
 * every scroll change and every layout pass.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using VelriNor.Console.ViewModels.Pages;
using VelriNor.Console.Views.Controls;
using System;
using System.Collections.Generic;

namespace VelriNor.Console.Views.Pages;

public partial class ComputersView : UserControl
{
    public ComputersView() => InitializeComponent();

    private async void OnAddComputerClicked(object? sender, RoutedEventArgs e)
    {
        // The dialog needs an owning Window, so nothing opens while the view is detached or hosted
        // by a top level that is not a window.
        if (TopLevel.GetTopLevel(this) is not Window owner)
            return;

        var dialog = new ComputerSetupDialog
        {
            DataContext = new ComputerSetupDialogViewModel()
        };

        await dialog.ShowDialog(owner);
    }

    private void OnCardPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is StyledElement element &&
            element.DataContext is ThumbnailCardViewModel card &&
            DataContext is ComputersViewModel vm)
        {
            vm.SelectCardCommand.Execute(card);
        }
    }

    private void OnThumbnailScrollChanged(object? sender, ScrollChangedEventArgs e) => UpdateVisibleThumbnails();
    private void OnThumbnailLayoutUpdated(object? sender, EventArgs e) => UpdateVisibleThumbnails();

    private void UpdateVisibleThumbnails()
    {
        var scrollViewer = ThumbnailScroll;
        var itemsControl = ThumbnailItems;
        if (scrollViewer is null || itemsControl is null || !scrollViewer.IsEffectivelyVisible)
            return;

        // The viewport starts at zero in the scroll viewer's own coordinates, so each thumbnail is
        // mapped into that space before the overlap test.
        var viewport = new Avalonia.Rect(scrollViewer.Bounds.Size);
        foreach (var thumbnail in FindLiveThumbnails(itemsControl))
        {
            var transform = thumbnail.TransformToVisual(scrollViewer);
            // With no transform path to the scroll viewer, the thumbnail counts as not visible and
            // its card stops watching.
            var bounds = transform.HasValue
                ? new Avalonia.Rect(thumbnail.Bounds.Size).TransformToAABB(transform.Value)
                : default;

            var isVisible = transform.HasValue && viewport.Intersects(bounds);
            if (thumbnail.DataContext is ThumbnailCardViewModel card)
            {
                if (isVisible)
                    card.StartWatching();
                else
                    card.StopWatching();
            }
        }
    }

    private static IEnumerable<LiveThumbnail> FindLiveThumbnails(Visual root)
    {
        foreach (var child in root.GetVisualChildren())
        {
            if (child is LiveThumbnail thumbnail)
            {
                yield return thumbnail;
                // The search does not descend into a found thumbnail, so thumbnails nested inside
                // one are never visited.
                continue;
            }

            foreach (var nested in FindLiveThumbnails(child))
                yield return nested;
        }
    }
}
