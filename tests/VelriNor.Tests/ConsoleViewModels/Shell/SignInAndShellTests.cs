using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using VelriNor.Console;
using VelriNor.Console.Services;
using VelriNor.Console.ViewModels.Auth;
using VelriNor.Console.ViewModels.Pages;
using VelriNor.Console.ViewModels.Shell;
using VelriNor.Tests.ConsoleServices;
using VelriNor.Tests.ConsoleViewModels.Sessions;
using VelriNor.Tests.Support;

namespace VelriNor.Tests.ConsoleViewModels.Shell;

/// <summary>Settings kept in memory; counts its saves.</summary>
internal sealed class MemorySettings(ConsoleSettings settings) : IConsoleSettingsStore
{
    /// <summary>
    /// Saves counts calls only. The settings object is the one passed in, and callers change it in
    /// place.
    /// </summary>
    public int Saves { get; private set; }
    public ConsoleSettings Load() => settings;
    public void Save(ConsoleSettings value) => Saves++;
}

/// <summary>
/// Holds at most one remembered session. Clear forgets it.
/// </summary>
internal sealed class MemorySessions : ISessionStore
{
    private LocalSession? _session;
    public LocalSession? Load() => _session;
    public void Save(LocalSession session) => _session = session;
    public void Clear() => _session = null;
}

/// <summary>Sign-in and the shell through the console's own composition, against <see cref="ConsoleServerHost"/>.</summary>
[Collection(ConsoleServerCollection.Name)]
public class SignInAndShellTests(ConsoleServerHost server)
{
    /// <summary>
    /// Uses the console's own composition. With trustPin false the server's pin is unknown, so
    /// sign-in stops at the trust prompt.
    /// </summary>
    private ServiceProvider Console(bool trustPin = true, MemorySessions? remembered = null)
        => new ServiceCollection()
            .AddSingleton<IConsoleSettingsStore>(new MemorySettings(new ConsoleSettings
                { ServerAddress = server.Address, TrustedServerPins = trustPin ? [server.Pin] : [] }))
            .AddSingleton<ISessionStore>(remembered ?? new MemorySessions())
            .AddConsole()
            .BuildServiceProvider();

    private static LoginViewModel Login(IServiceProvider console, string email, string password, Action onLoggedIn)
    {
        // ActivatorUtilities builds the view model from the console's services without registering
        // it.
        var login = ActivatorUtilities.CreateInstance<LoginViewModel>(console);
        login.Email = email;
        login.Password = password;
        login.LoggedIn += onLoggedIn;
        return login;
    }

    private async Task<ServiceProvider> SignedInAsync(string email = PostgresDatabase.AdminEmail, string password = ConsoleServerHost.Password)
    {
        var console = Console();
        var loggedIn = false;
        // Sign-in must raise LoggedIn. The provider is returned so callers get its signed-in
        // services.
        await Login(console, email, password, () => loggedIn = true).LoginCommand.ExecuteAsync(null);
        Assert.True(loggedIn);
        return console;
    }

    [Fact]
    public async Task A_server_pin_not_yet_trusted_is_offered_and_trusting_it_signs_in()
    {
        var console = Console(trustPin: false);
        var loggedIn = false;
        var login = Login(console, PostgresDatabase.AdminEmail, ConsoleServerHost.Password, () => loggedIn = true);

        await login.LoginCommand.ExecuteAsync(null);

        // An untrusted pin shows the prompt with the server's fingerprint and does not sign in.
        Assert.True(login.IsTrustPromptVisible);
        Assert.Equal(server.Pin, login.PendingFingerprint);
        Assert.False(loggedIn);

        await login.TrustCertificateCommand.ExecuteAsync(null);

        Assert.True(loggedIn);
        Assert.False(login.IsTrustPromptVisible);
        // Trusting the certificate saves its pin to the settings.
        Assert.Contains(server.Pin, console.GetRequiredService<IConsoleSettingsStore>().Load().TrustedServerPins);
        Assert.True(console.GetRequiredService<ISessionState>().IsAuthenticated);
    }

    [Theory]
    [InlineData("", "Enter your email and password.")]
    [InlineData("wrong-password", AuthClient.InvalidCredentialsMessage)]
    public async Task A_wrong_or_missing_password_shows_its_message(string password, string message)
    {
        var console = Console();
        var loggedIn = false;
        var login = Login(console, PostgresDatabase.AdminEmail, password, () => loggedIn = true);

        await login.LoginCommand.ExecuteAsync(null);

        Assert.Equal(message, login.ErrorMessage);
        Assert.False(loggedIn);
        Assert.False(console.GetRequiredService<ISessionState>().IsAuthenticated);
    }

    [Fact]
    public async Task A_temporary_password_must_be_changed_before_the_shell_opens()
    {
        var admin = await SignedInAsync();
        var users = admin.GetRequiredService<IUserAdminClient>();
        var role = (await users.ListRolesAsync()).First();
        var email = $"forced-{Guid.NewGuid():N}@portal.example";
        // With no password given, the server returns a temporary one. The test relies on it being
        // non-null.
        var temporary = await users.CreateUserAsync(email, "Forced Change", null, role.RoleId);

        var console = Console();
        var loggedIn = false;
        var login = Login(console, email, temporary!, () => loggedIn = true);
        await login.LoginCommand.ExecuteAsync(null);
        // The sign-in succeeds, but LoggedIn is held back until the password is changed.
        Assert.True(login.RequiresPasswordChange);
        Assert.False(loggedIn);

        login.NewPassword = "Own-Passw0rd-123";
        login.ConfirmNewPassword = "Own-Passw0rd-124";
        await login.ChangePasswordCommand.ExecuteAsync(null);
        Assert.Equal("The passwords do not match.", login.ErrorMessage);

        login.ConfirmNewPassword = "Own-Passw0rd-123";
        await login.ChangePasswordCommand.ExecuteAsync(null);
        Assert.True(loggedIn);
        Assert.False(login.RequiresPasswordChange);

        var again = await server.Connect().Auth.LoginAsync(email, "Own-Passw0rd-123");
        // The server no longer asks for a change once the operator's own password is set.
        Assert.True(again is { Success: true, MustChangePassword: false }, again.ErrorMessage);
    }

    [Fact]
    public async Task The_remembered_session_resumes_until_sign_out()
    {
        var remembered = new MemorySessions();
        var first = Console(remembered: remembered);
        await Login(first, PostgresDatabase.AdminEmail, ConsoleServerHost.Password, () => { }).LoginCommand.ExecuteAsync(null);
        // Signing in stores the session in the shared store.
        Assert.Equal(PostgresDatabase.AdminEmail, remembered.Load()?.Username);

        // A second console on the same store resumes without credentials.
        var next = Console(remembered: remembered);
        var resumed = ActivatorUtilities.CreateInstance<LoginViewModel>(next);
        Assert.True(await resumed.TryResumeAsync());
        Assert.True(next.GetRequiredService<ISessionState>().IsAuthenticated);

        next.GetRequiredService<ShellViewModel>().SignOutCommand.Execute(null);

        Assert.False(next.GetRequiredService<ISessionState>().IsAuthenticated);
        Assert.Null(remembered.Load());
        // After sign-out, a third console has nothing to resume.
        Assert.False(await ActivatorUtilities.CreateInstance<LoginViewModel>(Console(remembered: remembered)).TryResumeAsync());
    }

    [Fact]
    public async Task A_sign_in_after_a_sign_out_to_another_server_shows_none_of_the_first_servers_rows()
    {
        await Infrastructure.ComputerTests.AddComputerAsync(server.Database, "pc-first-server");
        var other = new ConsoleServerHost();  // a second server, with no computers
        await other.InitializeAsync();
        using var ui = HeadlessUnitTestSession.StartNew(typeof(App));
        List<string> shown;
        try
        {
            shown = await ui.Dispatch(async () =>
            {
                var window = new MainWindow(new ServiceCollection()
                    .AddSingleton<IConsoleSettingsStore>(new MemorySettings(new ConsoleSettings { TrustedServerPins = [server.Pin, other.Pin] }))
                    .AddSingleton<ISessionStore>(new MemorySessions())
                    .AddConsole()
                    .BuildServiceProvider());
                // The window's content switches between sign-in and shell, and its DataContext
                // tells which one is showing.
                ShellViewModel Shell() => (ShellViewModel)((Control)window.Content!).DataContext!;
                async Task<ComputersViewModel> SignInAsync(string address)
                {
                    var login = (LoginViewModel)((Control)window.Content!).DataContext!;
                    (login.ServerAddress, login.Email, login.Password) = (address, PostgresDatabase.AdminEmail, ConsoleServerHost.Password);
                    await login.LoginCommand.ExecuteAsync(null);
                    Shell().Navigate(typeof(ComputersViewModel));
                    return (ComputersViewModel)Shell().CurrentPage!;
                }
                void SignOut()
                {
                    Shell().SignOutCommand.Execute(null);
                    // Runs queued jobs so the window is back on sign-in before the next sign-in
                    // casts its DataContext.
                    Dispatcher.UIThread.RunJobs();
                }

                var first = await SignInAsync(server.Address);
                // Waits until the first server's computer is listed, so its rows were loaded
                // before the sign-out.
                await SessionAgent.UntilAsync(() => first.Computers.Any(c => c.Hostname == "pc-first-server"));
                SignOut();
                var second = await SignInAsync(other.Address);
                // The second server has no computers.
                await SessionAgent.UntilAsync(() => Shell().FleetSummary == "No computers yet");
                SignOut();
                // Read after the second sign-out. Any row left from the first server would show up
                // here.
                return second.Computers.Select(c => c.Hostname).ToList();
            }, CancellationToken.None);
        }
        finally
        {
            // A host left running holds the test process at its exit; awaiting its end also leaves the UI thread,
            // which the session's disposal waits for.
            await other.DisposeAsync();
        }
        // No hostname from the first server may remain on the second server's page.
        Assert.Empty(shown);
    }

    [Fact]
    public async Task The_shell_shows_the_operator_the_licence_state_and_every_page()
    {
        var shell = (await SignedInAsync()).GetRequiredService<ShellViewModel>();

        await shell.StartAsync();

        Assert.Equal(PostgresDatabase.AdminEmail, shell.UserEmail);
        Assert.IsType<DashboardViewModel>(shell.CurrentPage);
        // This install's licence fails verification: the server reports it expired.
        Assert.True(shell.IsLicenseBannerVisible && shell.IsLicenseExpired, shell.LicenseBannerText);
        // For the admin, every item is unlocked, opens its own page, and leaves exactly one item
        // active.
        foreach (var item in shell.NavItems)
        {
            Assert.False(item.IsLocked, item.Title);
            item.Command.Execute(null);
            Assert.IsType(item.PageType, shell.CurrentPage);
            Assert.Single(shell.NavItems, i => i.IsActive);
        }
        shell.Stop();
    }

    [Fact]
    public async Task A_page_outside_the_operators_role_is_locked()
    {
        var admin = (await SignedInAsync()).GetRequiredService<IUserAdminClient>();
        // The role holds only computers.view, so the Users page is outside it.
        var roleId = await admin.CreateRoleAsync($"Viewers {Guid.NewGuid():N}", "Sees computers", ["computers.view"]);
        var email = $"viewer-{Guid.NewGuid():N}@portal.example";
        await admin.CreateUserAsync(email, "Viewer", "Viewer-Passw0rd-1", roleId);
        var shell = (await SignedInAsync(email, "Viewer-Passw0rd-1")).GetRequiredService<ShellViewModel>();

        await shell.StartAsync();

        Assert.False(shell.NavItems.Single(i => i.PageType == typeof(ComputersViewModel)).IsLocked);
        Assert.True(shell.NavItems.Single(i => i.PageType == typeof(UsersViewModel)).IsLocked);
        // Navigating to a locked page still opens it, in its locked state.
        shell.Navigate(typeof(UsersViewModel));
        Assert.True(shell.CurrentPage is UsersViewModel { IsLocked: true });
        shell.Stop();
    }

    [Fact]
    public async Task Search_finds_a_computer_and_opens_it_on_the_computers_page()
    {
        await Infrastructure.ComputerTests.AddComputerAsync(server.Database, "pc-search-a");
        await Infrastructure.ComputerTests.AddComputerAsync(server.Database, "pc-search-b");
        var shell = (await SignedInAsync()).GetRequiredService<ShellViewModel>();
        await shell.StartAsync();

        // The upper-case query must match the lower-case hostnames.
        shell.Search.Query = "PC-SEARCH";
        await shell.Search.RefreshAsync();

        // Both matches come back, in this order.
        Assert.Equal(["pc-search-a", "pc-search-b"], shell.Search.Results.Select(r => r.Name));
        Assert.True(shell.Search.IsOpen);
        // Moves the highlight from the first result to the second.
        shell.Search.Highlight(+1);
        Assert.True(shell.Search.Results[1].IsHighlighted && !shell.Search.Results[0].IsHighlighted);

        shell.Search.SelectResult(shell.Search.HighlightedResult!);

        Assert.IsType<ComputersViewModel>(shell.CurrentPage);
        Assert.False(shell.Search.IsOpen);
        shell.Search.Query = "no-such-computer";
        await shell.Search.RefreshAsync();
        Assert.Equal("No computers match.", shell.Search.StatusText);
        shell.Stop();
    }
}
