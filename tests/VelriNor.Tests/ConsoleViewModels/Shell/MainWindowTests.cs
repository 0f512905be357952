using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using VelriNor.Console;
using VelriNor.Console.Services;
using VelriNor.Console.ViewModels.Shell;
using VelriNor.Console.Views.Auth;
using VelriNor.Console.Views.Shell;

namespace VelriNor.Tests.ConsoleViewModels.Shell;

/// <summary>The console's window on Avalonia's headless platform, with the App's theme.</summary>
public class MainWindowTests
{
    [Fact]
    public async Task The_main_window_opens_on_sign_in_and_builds_the_shell_from_the_apps_resources()
    {
        // The session is started with App so the window gets the App's theme and resources.
        using var session = HeadlessUnitTestSession.StartNew(typeof(App));
        await session.Dispatch(() =>
        {
            // In-memory settings and sessions take the place of the console's file stores.
            var services = new ServiceCollection()
                .AddSingleton<IConsoleSettingsStore>(new MemorySettings(new ConsoleSettings { ServerAddress = "https://127.0.0.1:9" }))
                .AddSingleton<ISessionStore>(new MemorySessions())
                .AddConsole()
                .BuildServiceProvider();
            var window = new MainWindow(services);
            window.Show();

            // With no remembered session, the window opens on sign-in.
            Assert.IsType<LoginView>(window.Content);
            Assert.IsAssignableFrom<Geometry>(window.FindResource("Icon.Lock"));
            Assert.IsAssignableFrom<ISolidColorBrush>(window.FindResource(window.ActualThemeVariant, "Brush.Background"));
            Assert.Equal(12d, window.FindResource("FontSize.Caption"));

            // The shell loads its brand art and icons while it is built.
            var shell = new MainShellView { DataContext = services.GetRequiredService<ShellViewModel>() };
            window.Content = shell;
            // Runs queued dispatcher jobs so the shell finishes building before its buttons are
            // counted.
            Dispatcher.UIThread.RunJobs();
            Assert.NotEmpty(shell.GetLogicalDescendants().OfType<Button>());
            window.Close();
        }, CancellationToken.None);
    }
}
