using CommunityToolkit.Mvvm.ComponentModel;

namespace VelriNor.Console.ViewModels;

/// <summary>A page the shell shows in its content area.</summary>
public abstract partial class PageViewModel : ObservableObject
{
    /// <summary>The signed-in user may not use this page; the shell shows its permission notice over it.</summary>
    [ObservableProperty]
    private bool _isLocked;

    /// <summary>The shell shows this page; <paramref name="computerId"/> is the computer to select, when one is named.</summary>
    public virtual Task OnNavigatedToAsync(string? computerId) => Task.CompletedTask;

    /// <summary>The shell shows another page: stop what only this page needs.</summary>
    public virtual void OnNavigatedFrom() { }
}
