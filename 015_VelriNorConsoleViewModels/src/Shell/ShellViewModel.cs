using CommunityToolkit.Mvvm.ComponentModel;

namespace VelriNor.Console.ViewModels.Shell;

/// <summary>The signed-in window: header, sidebar navigation and the page shown.</summary>
public partial class ShellViewModel : ObservableObject, IShellNavigator
{
    public void Navigate(Type pageViewModelType, string? computerId = null)
    {
    }
}
