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
    private IServiceScope? _signedIn;

    public MainWindow(IServiceProvider services)
    {
        _services = services;
        _session = services.GetRequiredService<ISessionState>();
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
        var login = ShowLogin();
        _ = login.TryResumeAsync();
    }

    private LoginViewModel ShowLogin()
    {
        EndSignIn();
        var login = ActivatorUtilities.CreateInstance<LoginViewModel>(_services);
        login.LoggedIn += ShowShell;
        Content = new LoginView { DataContext = login };
        return login;
    }

    /// <summary>Opens the shell from a scope of its own: its pages hold nothing of an earlier sign-in.</summary>
    private void ShowShell()
    {
        _signedIn = _services.CreateScope();
        var shell = Shell!;
        // The shell's theme button and the Settings page both save the theme, then change their IsDarkTheme.
        shell.PropertyChanged += OnThemeChanged;
        _signedIn.ServiceProvider.GetRequiredService<SettingsViewModel>().PropertyChanged += OnThemeChanged;
        Content = new MainShellView { DataContext = shell };
        _ = shell.StartAsync();
    }

    private ShellViewModel? Shell => _signedIn?.ServiceProvider.GetRequiredService<ShellViewModel>();

    /// <summary>Stops the signed-in shell's watches and disposes its scope (its licence watch and session windows with it).</summary>
    private void EndSignIn()
    {
        Shell?.Stop();
        _signedIn?.Dispose();
        _signedIn = null;
    }

    private void OnThemeChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ShellViewModel.IsDarkTheme))
            return;
        var theme = _services.GetRequiredService<IConsoleSettingsStore>().Load().Theme;
        App.ApplyTheme(theme);
        if (Shell is { } shell)
            shell.IsDarkTheme = !string.Equals(theme, "Light", StringComparison.OrdinalIgnoreCase);
    }
}
