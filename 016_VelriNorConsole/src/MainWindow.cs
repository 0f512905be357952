using Avalonia.Controls;

namespace VelriNor.Console;

/// <summary>The console's one window: the sign-in view, then the shell.</summary>
public sealed class MainWindow : Window
{
    private readonly IServiceProvider _services;

    public MainWindow(IServiceProvider services)
    {
        _services = services;
        Title = "VelriNor Console";
        Width = 1280;
        Height = 800;
        MinWidth = 720;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
    }
}
