using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using VelriNor.Console.Services;
using VelriNor.Console.ViewModels;
using VelriNor.Console.ViewModels.Chat;
using VelriNor.Console.ViewModels.Pages;
using VelriNor.Console.ViewModels.Shell;

namespace VelriNor.Console;

/// <summary>
/// The console's services: one channel to the configured server shared by every client, the
/// session and its token renewal, the settings store; and, scoped to one sign-in (MainWindow opens a scope at
/// each sign-in and disposes it at sign-out), the shell, its pages, the licence watch and the session windows.
/// </summary>
public static class ConsoleComposition
{
    public static IServiceCollection AddConsole(this IServiceCollection services)
    {
        // A test may register its own settings and session stores first.
        services.TryAddSingleton<IConsoleSettingsStore, ConsoleSettingsStore>();
        services.TryAddSingleton<ISessionStore, LocalFileSessionStore>();
        services.AddSingleton<ISessionState, SessionState>();
        services.AddSingleton<IAuthTokenManager>(sp => new AuthTokenManager(
            sp.GetRequiredService<ISessionState>(), () => sp.GetRequiredService<IAuthRefreshClient>()));
        // The channel attaches the token and replays a call refused for an expired one (AuthRetryInterceptor).
        services.AddSingleton<ServerChannelProvider>();
        services.AddSingleton<IServerChannelProvider>(sp => sp.GetRequiredService<ServerChannelProvider>());

        services.AddSingleton<AuthClient>();
        services.AddSingleton<IAuthClient>(sp => sp.GetRequiredService<AuthClient>());
        services.AddSingleton<IAuthRefreshClient>(sp => sp.GetRequiredService<AuthClient>());
        services.AddSingleton<IAgentCommandClient, AgentCommandClient>();
        services.AddSingleton<IAgentSetupClient, AgentSetupClient>();
        services.AddSingleton<IAlertClient, AlertClient>();
        services.AddSingleton<IChatClient, ChatClient>();
        services.AddSingleton<IComputerDirectoryClient, ComputerDirectoryClient>();
        services.AddSingleton<IDashboardClient, DashboardClient>();
        services.AddSingleton<IDeploymentClient, DeploymentClient>();
        services.AddSingleton<IFileTransferClient, FileTransferClient>();
        services.AddSingleton<ILicenseClient, LicenseClient>();
        services.AddSingleton<IRemoteSessionClient, RemoteSessionClient>();
        services.AddSingleton<IServerSettingsClient, ServerSettingsClient>();
        services.AddSingleton<ITerminalClient, TerminalClient>();
        services.AddSingleton<IThumbnailClient, ThumbnailClient>();
        services.AddSingleton<IUserAdminClient, UserAdminClient>();
        services.AddSingleton<IUserClient, UserClient>();
        services.AddSingleton<IVoiceCallClient, VoiceCallClient>();
        services.AddSingleton<INetworkScanner>(_ => new NetworkScanner());

        // One sign-in: the shell and its pages (each page one instance that the shell shows again and again).
        services.AddScoped<ILicenseStatusMonitor>(sp => new LicenseStatusMonitor(sp.GetRequiredService<ILicenseClient>()));
        services.AddScoped<ViewModels.Sessions.ISessionWindows, SessionWindows>();
        services.AddScoped<ShellViewModel>();
        services.AddScoped<IShellNavigator>(sp => sp.GetRequiredService<ShellViewModel>());
        services.AddScoped<ChatViewModel>();
        services.AddScoped<ChatPageViewModel>();
        services.AddScoped<DashboardViewModel>();
        services.AddScoped<ComputersViewModel>();
        services.AddScoped<MonitoringViewModel>();
        services.AddScoped<RemoteSessionsViewModel>();
        services.AddScoped<DeploymentsViewModel>();
        services.AddScoped<InventoryViewModel>();
        services.AddScoped<PoliciesViewModel>();
        services.AddScoped<ReportsViewModel>();
        services.AddScoped<UsersViewModel>();
        services.AddScoped<RolesViewModel>();
        services.AddScoped<LicensingViewModel>();
        services.AddScoped<NetworkScannerViewModel>();
        services.AddScoped<SettingsViewModel>();
        services.AddScoped<ServerSettingsViewModel>();
        services.AddScoped<SupportViewModel>();
        return services;
    }
}
