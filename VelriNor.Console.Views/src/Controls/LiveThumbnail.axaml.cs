/*
 * Avalonia control that, on leaving the visual tree, calls StopWatching on a
 * ThumbnailCardViewModel data context.
 */
using Avalonia.Controls;
using VelriNor.Console.ViewModels.Pages;
using VelriNor.Console.ViewModels;
using System;
using System.Runtime.CompilerServices;

namespace VelriNor.Console.Views.Controls;
public partial class LiveThumbnail : UserControl
{
    public LiveThumbnail()
    {
        InitializeComponent();
    }
    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // A null DataContext or one of any other type is skipped.
        if (this.DataContext is ThumbnailCardViewModel vm) vm.StopWatching();
        base.OnDetachedFromVisualTree(e);
    }
}
