using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using VelriNor.Console.Services;
using VelriNor.Console.ViewModels.Auth;
using VelriNor.Console.ViewModels.Pages;
using VelriNor.Console.ViewModels.Shell;
using VelriNor.Console.Views.Auth;
using VelriNor.Console.Views.Shell;

namespace VelriNor.Console;

/// <summary>
/// The console's one window: the sign-in view, then the shell; back to sign-in whenever the session
/// ends (sign-out, a session that can no longer be renewed, a settings change that signs out).
/// </summary>
public sealed class MainWindow : Window
{
    private readonly IServiceProvider _services;
    private readonly ISessionState _session;
    private readonly ShellViewModel _shell;

    public MainWindow(IServiceProvider services)
    {
        _services = services;
        _session = services.GetRequiredService<ISessionState>();
        _shell = services.GetRequiredService<ShellViewModel>();
        Title = "VelriNor Console";
        Width = 1280;
        Height = 800;
        MinWidth = 720;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        _session.Changed += () => Dispatcher.UIThread.Post(() =>
        {
            if (!_session.IsAuthenticated && Content is MainShellView)
                ShowLogin();
        });
        // The shell's theme button and the Settings page both save the theme, then change their IsDarkTheme.
        _shell.PropertyChanged += OnThemeChanged;
        services.GetRequiredService<SettingsViewModel>().PropertyChanged += OnThemeChanged;

        var login = ShowLogin();
        _ = login.TryResumeAsync();
    }

    private LoginViewModel ShowLogin()
    {
        _shell.Stop();
        var login = ActivatorUtilities.CreateInstance<LoginViewModel>(_services);
        login.LoggedIn += ShowShell;
        Content = new LoginView { DataContext = login };
        return login;
    }

    private void ShowShell()
    {
        Content = new MainShellView { DataContext = _shell };
        _ = _shell.StartAsync();
    }

    private void OnThemeChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ShellViewModel.IsDarkTheme))
            return;
        var theme = _services.GetRequiredService<IConsoleSettingsStore>().Load().Theme;
        App.ApplyTheme(theme);
        _shell.IsDarkTheme = !string.Equals(theme, "Light", StringComparison.OrdinalIgnoreCase);
    }
}
