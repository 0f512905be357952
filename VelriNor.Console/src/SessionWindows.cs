using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.DependencyInjection;
using VelriNor.Console.ViewModels.Sessions;
using VelriNor.Console.Views.Sessions;

namespace VelriNor.Console;

/// <summary>
/// Opens the session windows over the main window: one remote session window per computer (opening it
/// again replaces the open one without asking) and a voice call window per call. Signing out (the end of
/// the sign-in's scope) closes them all.
/// </summary>
public sealed class SessionWindows(IServiceProvider services) : ISessionWindows, IDisposable
{
    private readonly Dictionary<string, RemoteSessionWindow> _remote = [];
    private readonly List<VoiceCallWindow> _calls = [];

    public void OpenRemoteSession(string computerId, string hostname)
    {
        if (_remote.Remove(computerId, out var open))
            open.CloseWithoutConfirmation();

        var viewModel = ActivatorUtilities.CreateInstance<RemoteSessionViewModel>(services, computerId, hostname);
        var window = new RemoteSessionWindow { DataContext = viewModel };
        _remote[computerId] = window;
        window.Closed += (_, _) =>
        {
            if (_remote.TryGetValue(computerId, out var current) && current == window)
                _remote.Remove(computerId);
        };
        Show(window);
        _ = viewModel.ConnectAsync();
    }

    public void OpenVoiceCall(string computerId, string peerName)
    {
        var viewModel = ActivatorUtilities.CreateInstance<VoiceCallViewModel>(services, computerId, peerName);
        var window = new VoiceCallWindow { DataContext = viewModel };
        _calls.Add(window);
        window.Closed += (_, _) => _calls.Remove(window);
        Show(window);
        _ = viewModel.StartAsync();
    }

    public void Dispose()
    {
        foreach (var window in _remote.Values.ToList())
            window.CloseWithoutConfirmation();
        foreach (var window in _calls.ToList())
            window.Close();
    }

    private static void Show(Window window)
    {
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: { } owner })
            window.Show(owner);
        else
            window.Show();
    }
}
