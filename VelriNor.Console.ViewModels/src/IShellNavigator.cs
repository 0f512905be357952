namespace VelriNor.Console.ViewModels;

/// <summary>Moves the shell to another page; the shell implements it.</summary>
public interface IShellNavigator
{
    void Navigate(Type pageViewModelType, string? computerId = null);
}
