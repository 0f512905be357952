using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Microsoft.Extensions.DependencyInjection;
using VelriNor.Console.Services;
using VelriNor.Console.ViewModels;

namespace VelriNor.Console;

public partial class App : Application
{
    /// <summary>The console's services; built at start unless a host (a test) set them first.</summary>
    public IServiceProvider? Services { get; set; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // A provider set beforehand is kept as it is.
        Services ??= new ServiceCollection().AddConsole().BuildServiceProvider();
        // This is set before the main window is created, so views built with it can reach
        // services.
        ViewServices.Provider = Services;
        ApplyTheme(Services.GetRequiredService<IConsoleSettingsStore>().Load().Theme);

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow(Services);

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Shows the named theme ("Light" or "Dark").</summary>
    public static void ApplyTheme(string? theme)
    {
        // Only "Light", in any case, gives the light theme; null or any other name gives dark.
        // Nothing happens before an application exists.
        if (Current is { } app)
            app.RequestedThemeVariant = string.Equals(theme, "Light", StringComparison.OrdinalIgnoreCase) ? ThemeVariant.Light : ThemeVariant.Dark;
    }
}
