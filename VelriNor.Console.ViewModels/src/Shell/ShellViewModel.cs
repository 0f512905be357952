using System.Buffers.Text;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Grpc.Core;
using VelriNor.Console.Services;
using VelriNor.Console.ViewModels.Chat;
using VelriNor.Console.ViewModels.Navigation;
using VelriNor.Console.ViewModels.Pages;
using VelriNor.Shared.Licensing;

namespace VelriNor.Console.ViewModels.Shell;

/// <summary>
/// The signed-in window: header (search, theme, chat, account), licence banner and upgrade dialog,
/// the sidebar's navigation and fleet summary, the page shown and the chat toasts.
/// <see cref="StartAsync"/> runs it for the operator who signed in; signing out clears the session, which
/// takes the window back to sign-in.
/// </summary>
public partial class ShellViewModel : ObservableObject, IShellNavigator
{
    private readonly IServiceProvider _services;
    private readonly ISessionState _session;
    private readonly ISessionStore _remembered;
    private readonly IUserClient _users;
    private readonly IComputerDirectoryClient _directory;
    private readonly ILicenseStatusMonitor _license;
    private readonly IConsoleSettingsStore _settings;
    /// <summary>
    /// This is captured at construction. OnUi posts to it, so the shell must be built on the UI
    /// thread. With no context, actions run inline.
    /// </summary>
    private readonly SynchronizationContext? _ui = SynchronizationContext.Current;
    /// <summary>
    /// The fleet watch writes this after awaits and UpdateFleet reads it, so every access takes the
    /// lock.
    /// </summary>
    private readonly Dictionary<string, ComputerRow> _fleet = [];
    private CancellationTokenSource? _running;
    /// <summary>
    /// This stays empty until StartAsync reads the token, so every item with a permission stays
    /// locked until then.
    /// </summary>
    private IReadOnlySet<string> _permissions = new HashSet<string>();

    [ObservableProperty] private PageViewModel? _currentPage;
    [ObservableProperty] private string _userDisplayName = string.Empty;
    [ObservableProperty] private string? _userEmail;
    [ObservableProperty] private bool _isDarkTheme;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CollapseToolTip))]
    private bool _isSidebarCollapsed;

    [ObservableProperty] private bool _isFleetOnline;
    [ObservableProperty] private string _fleetSummary = "Loading computers…";

    [ObservableProperty] private bool _isLicenseBannerVisible;
    [ObservableProperty] private bool _isLicenseExpired;
    [ObservableProperty] private bool _isLicenseExpiring;
    [ObservableProperty] private bool _isTrial;
    [ObservableProperty] private string _licenseBannerText = string.Empty;
    [ObservableProperty] private string _salesContact = string.Empty;

    [ObservableProperty] private bool _isUpgradeDialogOpen;
    [ObservableProperty] private string _upgradeDialogTitle = string.Empty;
    [ObservableProperty] private string _upgradeDialogMessage = string.Empty;
    [ObservableProperty] private IList<string> _upgradeFeatures = [];

    public ShellViewModel(IServiceProvider services, ISessionState session, ISessionStore remembered, IUserClient users,
        IComputerDirectoryClient directory, ILicenseStatusMonitor license, IConsoleSettingsStore settings, ChatViewModel chat)
    {
        _services = services;
        _session = session;
        _remembered = remembered;
        _users = users;
        _directory = directory;
        _license = license;
        _settings = settings;
        Chat = chat;
        // A search result opens the Computers page at that computer.
        Search = new SearchViewModel(directory, result => Navigate(typeof(ComputersViewModel), result.ComputerId));

        var stored = settings.Load();
        // The backing fields are set directly, so construction raises no change notifications.
        _isDarkTheme = !string.Equals(stored.Theme, "Light", StringComparison.OrdinalIgnoreCase);
        _isSidebarCollapsed = stored.SidebarCollapsed;

        // A null permission means every role may open the page. A null feature means the licence
        // never locks it.
        NavItems =
        [
            Item("Dashboard", "Icon.Dashboard", typeof(DashboardViewModel), null, null),
            Item("Computers", "Icon.Computers", typeof(ComputersViewModel), "computers.view", "monitoring"),
            Item("Monitoring", "Icon.Monitoring", typeof(MonitoringViewModel), "computers.view", "monitoring"),
            Item("Remote Sessions", "Icon.RemoteSessions", typeof(RemoteSessionsViewModel), "computers.remote_control", "remote_control"),
            Item("Chat & Calls", "Icon.Chat", typeof(ChatPageViewModel), "computers.remote_control", "chat_calls"),
            Item("Deployment", "Icon.Deployment", typeof(DeploymentsViewModel), "deployments.execute", "deployments"),
            Item("Inventory", "Icon.Inventory", typeof(InventoryViewModel), "computers.view", "inventory"),
            Item("Policies", "Icon.Policies", typeof(PoliciesViewModel), "computers.view", "policies_alerts"),
            Item("Reports", "Icon.Reports", typeof(ReportsViewModel), "computers.view", "monitoring"),
            Item("Network Scanner", "Icon.Scan", typeof(NetworkScannerViewModel), null, null),
            Item("Users", "Icon.Users", typeof(UsersViewModel), "users.manage", null),
            Item("Roles", "Icon.Roles", typeof(RolesViewModel), "users.manage", null),
            Item("Licensing", "Icon.Licensing", typeof(LicensingViewModel), null, null),
            Item("Settings", "Icon.Settings", typeof(SettingsViewModel), null, null),
            Item("Help & Support", "Icon.Support", typeof(SupportViewModel), null, null),
        ];

        // Chat events may arrive off the UI thread, so the collections are changed through OnUi.
        chat.IncomingMessage += (computerId, title, body) => OnUi(() => Toasts.Add(new MessageToastViewModel(
            computerId, title, body, toast => Toasts.Items.Remove(toast), OpenToast)));
        chat.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ChatViewModel.UnreadCount))
                OnUi(() => NavItem(typeof(ChatPageViewModel))!.BadgeCount = chat.UnreadCount);
        };
        license.Changed += () => OnUi(UpdateLicense);
    }

    public SearchViewModel Search { get; }
    public ChatViewModel Chat { get; }
    public MessageToastsViewModel Toasts { get; } = new();
    public ObservableCollection<NavItemViewModel> NavItems { get; }
    public string CollapseToolTip => IsSidebarCollapsed ? "Expand sidebar" : "Collapse sidebar";

    private NavItemViewModel Item(string title, string icon, Type page, string? permission, string? feature)
        => new(title, icon, page, permission, feature, new RelayCommand(() => Navigate(page)));

    private NavItemViewModel? NavItem(Type page) => NavItems.FirstOrDefault(i => i.PageType == page);

    /// <summary>
    /// Opens the shell for the operator now signed in: their permissions, the first page, the fleet watch;
    /// done once the operator's name and the licence are read.
    /// </summary>
    public async Task StartAsync()
    {
        // Stop comes first, so a second start leaves no earlier watch running and no handler
        // subscribed twice.
        Stop();
        _running = new CancellationTokenSource();
        var ct = _running.Token;
        // Permissions must be known before UpdateLicense and Navigate, which lock items and pages
        // by them.
        _permissions = ReadPermissions(_session.AccessToken);
        _session.Changed += OnSessionChanged;
        UserDisplayName = _session.DisplayName ?? string.Empty;
        UpdateLicense();
        Navigate(typeof(DashboardViewModel));
        _ = WatchFleetAsync(ct);
        Chat.Start();
        _license.Start(TimeSpan.FromMinutes(5));
        // The Dashboard is already shown. This waits for the operator's name and at most a minute
        // for the licence, then redraws the banner and locks with it.
        await Task.WhenAll(LoadUserAsync(ct), _license.GetAsync(TimeSpan.FromMinutes(1), ct));
        UpdateLicense();
    }

    /// <summary>Stops the watches and leaves the page, at sign-out; the next sign-in has a shell and pages of its own.</summary>
    public void Stop()
    {
        _running?.Cancel();
        _running = null;
        // Removing the handler is harmless when it isn't subscribed.
        _session.Changed -= OnSessionChanged;
        Chat.Stop();
        // The page is told before it is dropped, so it can stop its own work.
        CurrentPage?.OnNavigatedFrom();
        CurrentPage = null;
        Toasts.Items.Clear();
        Search.Reset();
        IsUpgradeDialogOpen = false;
        lock (_fleet) _fleet.Clear();
    }

    public void Navigate(Type pageViewModelType, string? computerId = null)
    {
        var item = NavItem(pageViewModelType);
        // The licence is checked before permissions. A locked feature opens the upgrade dialog and
        // leaves the current page in place. With no licence status known yet, nothing is locked by
        // it.
        if (item?.Feature is { } feature && _license.Current is { } status && LicenseDisplay.IsLocked(status, feature))
        {
            OpenUpgradeDialog(feature, status);
            return;
        }
        // Pages come from the service provider. A type it doesn't provide is ignored.
        if (_services.GetService(pageViewModelType) is not PageViewModel page)
            return;

        // Navigating to the page already shown skips OnNavigatedFrom but loads it again.
        if (!ReferenceEquals(page, CurrentPage))
            CurrentPage?.OnNavigatedFrom();
        // A page not in the sidebar has no permission to check and is open. A locked page is shown
        // without loading.
        page.IsLocked = !HasPermission(item?.Permission);
        CurrentPage = page;
        foreach (var nav in NavItems)
            nav.IsActive = nav == item;
        if (!page.IsLocked)
            _ = ShowPageAsync(page, computerId);
    }

    private static async Task ShowPageAsync(PageViewModel page, string? computerId)
    {
        try
        {
            await page.OnNavigatedToAsync(computerId);
        }
        catch (Exception ex) when (ex is RpcException or OperationCanceledException)
        {
            // The page shows its own state; a load it left unhandled must not end the console.
        }
    }

    private bool HasPermission(string? permission) => permission is null || _permissions.Contains(permission);

    /// <summary>
    /// A failure here keeps the name given at sign-in.
    /// </summary>
    private async Task LoadUserAsync(CancellationToken ct)
    {
        try
        {
            var user = await _users.GetCurrentUserAsync(ct);
            UserDisplayName = user.DisplayName;
            UserEmail = user.Email;
        }
        catch (Exception ex) when (ex is RpcException or OperationCanceledException)
        {
            // The name from sign-in stays.
        }
    }

    /// <summary>Keeps the sidebar's fleet summary current: the list, then its live changes, reconnecting after a drop.</summary>
    private async Task WatchFleetAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Each round starts from the full list. The events then replace single computers
                // by their ID.
                var computers = await _directory.ListComputersAsync(ct);
                lock (_fleet)
                {
                    _fleet.Clear();
                    foreach (var computer in computers)
                        _fleet[computer.ComputerId] = computer;
                }
                OnUi(UpdateFleet);
                await foreach (var computer in _directory.WatchEventsAsync(ct))
                {
                    lock (_fleet) _fleet[computer.ComputerId] = computer;
                    OnUi(UpdateFleet);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (RpcException ex)
            {
                OnUi(() =>
                {
                    IsFleetOnline = false;
                    // A FailedPrecondition refusal carries the server's reason. Other failures
                    // show a short text.
                    FleetSummary = ex.StatusCode == StatusCode.FailedPrecondition ? ex.Status.Detail : "Computers unavailable";
                });
                // These refusals won't change by retrying, so the watch stops until the next
                // StartAsync. Other failures retry.
                if (ex.StatusCode is StatusCode.FailedPrecondition or StatusCode.PermissionDenied or StatusCode.Unauthenticated)
                    return;
            }
            try
            {
                // There is a 10-second pause after a failure and also after the event stream ends,
                // before listing again.
                await Task.Delay(TimeSpan.FromSeconds(10), ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private void UpdateFleet()
    {
        int total, online;
        lock (_fleet)
        {
            total = _fleet.Count;
            // For example, 3 online out of 5 known gives "3 of 5 online".
            online = _fleet.Values.Count(c => string.Equals(c.Status, "online", StringComparison.OrdinalIgnoreCase));
        }
        IsFleetOnline = online > 0;
        FleetSummary = total == 0 ? "No computers yet" : $"{online} of {total} online";
    }

    private void UpdateLicense()
    {
        var status = _license.Current;
        var kind = LicenseDisplay.BannerKind(status);
        IsLicenseBannerVisible = kind != LicenseBannerKind.None;
        IsLicenseExpired = kind == LicenseBannerKind.Danger;
        IsLicenseExpiring = kind == LicenseBannerKind.Warning;
        IsTrial = kind == LicenseBannerKind.Trial;
        // The trial text ends in "· Buy license", which the banner shows as its own link.
        LicenseBannerText = status is null ? string.Empty : LicenseDisplay.BannerText(status).Replace(" · Buy license", string.Empty);
        SalesContact = "Buy or renew: " + SupportInfo.SupportEmail(status);
        foreach (var item in NavItems)
        {
            // A licence lock takes precedence over the role for the tooltip. Either one locks the
            // item.
            var lockedByLicence = item.Feature is not null && status is not null && LicenseDisplay.IsLocked(status, item.Feature);
            var allowed = HasPermission(item.Permission);
            item.IsLocked = lockedByLicence || !allowed;
            item.ToolTip = lockedByLicence ? LicenseDisplay.UpgradeTooltip(item.Feature!)
                : !allowed ? item.Title + " — your role doesn't include this"
                : item.Title;
        }
    }

    private void OpenUpgradeDialog(string feature, LicenseStatusData status)
    {
        var tier = LicenseFeatures.MinimumTier(feature);
        UpgradeDialogTitle = LicenseDisplay.UpgradeTooltip(feature);
        UpgradeDialogMessage = LicenseDisplay.UpgradeText(feature);
        // The dialog lists the features LicenseFeatures.For gives for the needed tier, minus those
        // the licence already has.
        UpgradeFeatures = LicenseFeatures.For(status.Type, tier, null).Where(f => !status.Has(f)).Select(LicenseFeatures.Label).ToList();
        IsUpgradeDialogOpen = true;
    }

    private void OpenToast(MessageToastViewModel toast)
    {
        Toasts.Items.Remove(toast);
        Navigate(typeof(ChatPageViewModel), toast.ComputerId);
    }

    // A refreshed session carries a new refresh token: the remembered one follows it.
    private void OnSessionChanged()
    {
        // The saved token is updated only when a session is remembered and its token differs. The
        // remembered user name is kept.
        if (_session.RefreshToken is { Length: > 0 } token && _remembered.Load() is { } remembered && remembered.Token != token)
            _remembered.Save(new LocalSession { Token = token, Username = remembered.Username });
    }

    [RelayCommand]
    private void ToggleTheme()
    {
        // Saved first: the window applies the stored theme when IsDarkTheme changes.
        var settings = _settings.Load();
        // The store gets the opposite of the current theme because the flip happens on the next
        // line, after the save.
        settings.Theme = IsDarkTheme ? "Light" : "Dark";
        _settings.Save(settings);
        IsDarkTheme = !IsDarkTheme;
    }

    [RelayCommand]
    private void ToggleSidebar()
    {
        IsSidebarCollapsed = !IsSidebarCollapsed;
        var settings = _settings.Load();
        settings.SidebarCollapsed = IsSidebarCollapsed;
        _settings.Save(settings);
    }

    [RelayCommand]
    private void OpenChat() => Navigate(typeof(ChatPageViewModel));

    [RelayCommand]
    private void OpenSettings() => Navigate(typeof(SettingsViewModel));

    [RelayCommand]
    private void OpenHelp() => Navigate(typeof(SupportViewModel));

    [RelayCommand]
    private void ViewLicensing()
    {
        IsUpgradeDialogOpen = false;
        Navigate(typeof(LicensingViewModel));
    }

    [RelayCommand]
    private void BuyLicense() => OpenUrl(SupportInfo.BuyUrl);

    [RelayCommand]
    private void ContactSales() => OpenUrl(SupportInfo.LicenceMailto(_license.Current));

    [RelayCommand]
    private void CloseUpgradeDialog() => IsUpgradeDialogOpen = false;

    [RelayCommand]
    private void SignOut()
    {
        // The watches stop before the session is cleared. Clearing it is what returns the window
        // to sign-in.
        Stop();
        _remembered.Clear();
        _session.Clear();
    }

    private static void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // No browser or mail program on this machine.
        }
    }

    private void OnUi(Action action)
    {
        // The action runs inline on the UI thread or when no context was captured. Otherwise it is
        // posted and runs later.
        if (_ui is null || SynchronizationContext.Current == _ui)
            action();
        else
            _ui.Post(_ => action(), null);
    }

    /// <summary>The permission claims of the session's access token (read, not validated: the server checks every call).</summary>
    private static IReadOnlySet<string> ReadPermissions(string? jwt)
    {
        var permissions = new HashSet<string>(StringComparer.Ordinal);
        // Anything that isn't three dot-separated parts yields no permissions.
        if (jwt?.Split('.') is not { Length: 3 } parts)
            return permissions;
        try
        {
            // Only the payload is decoded. The signature is not checked here.
            using var payload = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1]));
            if (payload.RootElement.ValueKind == JsonValueKind.Object && payload.RootElement.TryGetProperty("permission", out var claim))
            {
                // One permission is a JSON string, several are an array.
                if (claim.ValueKind == JsonValueKind.String)
                    permissions.Add(claim.GetString()!);
                else if (claim.ValueKind == JsonValueKind.Array)
                    permissions.UnionWith(claim.EnumerateArray().Where(p => p.ValueKind == JsonValueKind.String).Select(p => p.GetString()!));
            }
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            // Not a JWT: no permissions known.
        }
        return permissions;
    }
}
