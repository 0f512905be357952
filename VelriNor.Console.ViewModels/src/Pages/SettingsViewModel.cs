using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Grpc.Core;
using VelriNor.Console.Services;
using VelriNor.Console.ViewModels.Sessions;

namespace VelriNor.Console.ViewModels.Pages;

/// <summary>
/// Console settings: the server address and trusted certificates, the theme, the account and its
/// password, export and import of the settings and alert policies, and the versions. Administrators
/// also get the Server tab (<see cref="Server"/>).
/// </summary>
public partial class SettingsViewModel : PageViewModel
{
    private readonly IConsoleSettingsStore _store;
    private readonly ISessionState _session;
    private readonly IUserClient _users;
    private readonly IAlertClient _alerts;
    private SettingsImportPlan? _plan;

    [ObservableProperty] private string? _serverUrl;
    [ObservableProperty] private string? _connectionMessage;
    [ObservableProperty] private bool _isDarkTheme;
    [ObservableProperty] private string _userName = string.Empty;
    [ObservableProperty] private string _email = string.Empty;
    [ObservableProperty] private string? _currentPassword;
    [ObservableProperty] private string? _newPassword;
    [ObservableProperty] private string? _confirmPassword;
    [ObservableProperty] private string? _passwordError;
    [ObservableProperty] private string? _passwordSuccess;
    [ObservableProperty] private bool _isChangingPassword;
    [ObservableProperty] private bool _isBackupBusy;
    [ObservableProperty] private bool _hasImportPreview;
    [ObservableProperty] private string? _backupStatus;
    [ObservableProperty] private string? _backupError;
    [ObservableProperty] private string _serverVersion = "unknown";
    [ObservableProperty] private string _connectedServerUrl = string.Empty;

    public SettingsViewModel(IConsoleSettingsStore store, ISessionState session, IUserClient users, IAlertClient alerts,
        ServerSettingsViewModel server)
    {
        _store = store;
        _session = session;
        _users = users;
        _alerts = alerts;
        Server = server;
        TrustedPins.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasTrustedPins));
        ShowSettings(store.Load());
    }

    /// <summary>The Server tab; shown when <see cref="ServerSettingsViewModel.IsAdmin"/>.</summary>
    public ServerSettingsViewModel Server { get; }

    public ObservableCollection<TrustedPinViewModel> TrustedPins { get; } = [];
    public bool HasTrustedPins => TrustedPins.Count > 0;
    public ObservableCollection<string> ImportPreviewLines { get; } = [];
    public ObservableCollection<string> ImportErrors { get; } = [];
    public string ConsoleVersion => SupportViewModel.ConsoleVersion;

    public override async Task OnNavigatedToAsync(string? computerId)
    {
        var settings = _store.Load();
        ShowSettings(settings);
        ServerUrl = ConnectedServerUrl = settings.ServerAddress;
        try
        {
            var me = await _users.GetCurrentUserAsync();
            (UserName, Email, ServerVersion) = (me.DisplayName, me.Email, me.ServerVersion ?? "unknown");
        }
        catch (RpcException)
        {
            // The account and version stay unknown.
        }

        await Server.LoadAsync();
    }

    private void ShowSettings(ConsoleSettings settings)
    {
        IsDarkTheme = !string.Equals(settings.Theme, "Light", StringComparison.OrdinalIgnoreCase);
        TrustedPins.Clear();
        foreach (var pin in settings.TrustedServerPins)
        {
            TrustedPins.Add(new TrustedPinViewModel(pin, ForgetPin));
        }
    }

    /// <summary>Saves the new server address and signs out, so the next sign-in is against that server.</summary>
    [RelayCommand]
    private void SaveServerUrl()
    {
        // Only an absolute http or https address is accepted. A bare host name such as "server" is
        // not absolute and gets the hint instead.
        var address = ServerUrl?.Trim();
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            ConnectionMessage = "Enter the server's address, such as https://server:5295.";
            return;
        }

        // The settings are loaded fresh and then saved, so values other parts of the console
        // stored (theme, sidebar, pins) are kept.
        var settings = _store.Load();
        settings.ServerAddress = address;
        _store.Save(settings);
        // Clearing the session signs the operator out. The new address takes effect at the next
        // sign-in.
        _session.Clear();
    }

    private void ForgetPin(TrustedPinViewModel pin)
    {
        var settings = _store.Load();
        // The fingerprint leaves the store before the row leaves the list. If the save throws, the
        // row stays shown.
        settings.TrustedServerPins.Remove(pin.Fingerprint);
        _store.Save(settings);
        TrustedPins.Remove(pin);
        ConnectionMessage = "Forgotten. The console asks before trusting that certificate again.";
    }

    [RelayCommand]
    private void UseDarkTheme() => SetTheme(dark: true);

    [RelayCommand]
    private void UseLightTheme() => SetTheme(dark: false);

    private void SetTheme(bool dark)
    {
        var settings = _store.Load();
        settings.Theme = dark ? "Dark" : "Light";
        _store.Save(settings);
        IsDarkTheme = dark;
    }

    [RelayCommand]
    private async Task ChangePasswordAsync()
    {
        // Both messages are cleared so an earlier outcome doesn't linger beside a new one.
        PasswordError = PasswordSuccess = null;
        // This is checked before any call. Two empty (null) fields count as matching, and the
        // server then judges the empty password.
        if (NewPassword != ConfirmPassword)
        {
            PasswordError = "The new password and its confirmation don't match.";
            return;
        }

        IsChangingPassword = true;
        try
        {
            await _users.ChangePasswordAsync(CurrentPassword ?? string.Empty, NewPassword ?? string.Empty);
            // The fields are cleared only on success, so a refused attempt keeps what was typed.
            CurrentPassword = NewPassword = ConfirmPassword = null;
            PasswordSuccess = "Your password was changed.";
        }
        catch (RpcException ex)
        {
            PasswordError = SessionErrors.Describe(ex);
        }
        finally
        {
            IsChangingPassword = false;
        }
    }

    /// <summary>The settings and alert policies as a settings file's text; the view saves it.</summary>
    public async Task<string?> BuildExportJsonAsync()
    {
        // There is no catch here: an RpcException from listing the policies reaches the view that
        // asked for the export.
        BackupStatus = BackupError = null;
        ImportErrors.Clear();
        var rules = await _alerts.ListAlertRulesAsync();
        var settings = _store.Load();
        // The theme written is the one shown (IsDarkTheme), which matches the store unless another
        // window changed it.
        return SettingsBackup.Serialize(SettingsBackup.Create(
            ConsoleVersion, settings.ServerAddress, settings.TrustedServerPins, IsDarkTheme, rules, DateTimeOffset.Now));
    }

    /// <summary>Reads a settings file and shows what importing it would change; nothing is applied yet.</summary>
    public async Task PreviewImportAsync(string json)
    {
        // Any earlier plan is dropped first, so a file that fails to parse can't leave an older
        // preview ready to apply.
        CancelImport();
        BackupStatus = BackupError = null;
        ImportErrors.Clear();
        var file = SettingsBackup.Parse(json, out var error);
        // A null file means the text was not a usable settings file, and error says why.
        if (file is null)
        {
            BackupError = error;
            return;
        }

        IsBackupBusy = true;
        try
        {
            var settings = _store.Load();
            // The plan is worked out against the current settings and the server's current
            // policies. Applying it later assumes these haven't changed since.
            _plan = SettingsBackup.Plan(file, settings.ServerAddress, settings.TrustedServerPins, IsDarkTheme,
                await _alerts.ListAlertRulesAsync());
            foreach (var line in SettingsBackup.Describe(_plan))
            {
                ImportPreviewLines.Add(line);
            }

            HasImportPreview = true;
        }
        catch (RpcException ex)
        {
            BackupError = "Couldn't read the current policies: " + SessionErrors.Describe(ex);
        }
        finally
        {
            IsBackupBusy = false;
        }
    }

    [RelayCommand]
    private void CancelImport()
    {
        _plan = null;
        HasImportPreview = false;
        ImportPreviewLines.Clear();
    }

    /// <summary>Applies the previewed plan: policies first (on this server), then the console settings.
    /// A new server address signs out, as saving one does.</summary>
    [RelayCommand]
    private async Task ApplyImportAsync()
    {
        // With no plan, or while a preview or apply is running, this does nothing. A double click
        // therefore can't apply a plan twice.
        if (_plan is not { } plan || IsBackupBusy)
        {
            return;
        }

        BackupStatus = BackupError = null;
        ImportErrors.Clear();
        IsBackupBusy = true;
        try
        {
            // Policies go first, while the console still talks to the current server. The address
            // may change only afterwards.
            var imported = await ApplyRulesAsync(plan);
            var settings = _store.Load();
            settings.TrustedServerPins.AddRange(plan.PinsToAdd);
            settings.ServerAddress = plan.NewServerAddress ?? settings.ServerAddress;
            settings.Theme = plan.NewTheme ?? settings.Theme;
            // The store is written only when the plan touches the console settings. Changes to
            // policies alone leave it alone.
            if (plan.ChangesSettings)
            {
                _store.Save(settings);
                ShowSettings(settings);
            }

            // For example, 1 policy gives "Imported 1 policy.", and 3 policies with settings give
            // "Imported 3 policies and the console settings."
            BackupStatus = $"Imported {imported} {(imported == 1 ? "policy" : "policies")}"
                           + $"{(plan.ChangesSettings ? " and the console settings" : string.Empty)}.";
            // ImportErrors was filled by TryAsync and by the disable step. The status still
            // reports what did succeed.
            if (ImportErrors.Count > 0)
            {
                BackupError = $"{ImportErrors.Count} item(s) could not be imported:";
            }

            // The plan is cleared after applying, so it can't run again.
            CancelImport();
            if (plan.NewServerAddress is not null)
            {
                // Signing out comes last, after the status text and the cleared preview.
                _session.Clear();
            }
        }
        finally
        {
            IsBackupBusy = false;
        }
    }

    /// <summary>
    /// Updates carry the file's enabled flag; additions are created enabled, and one that the file holds
    /// disabled is switched off by a second call. Refused policies are listed in <see cref="ImportErrors"/>.
    /// </summary>
    private async Task<int> ApplyRulesAsync(SettingsImportPlan plan)
    {
        var imported = 0;
        foreach (var update in plan.RulesToUpdate)
        {
            // A policy counts as imported only if its call succeeded. Failures are listed instead
            // of stopping the loop.
            if (await TryAsync(update.Policy, () => _alerts.UpdateAlertRuleAsync(update.RuleId, update.Policy.Threshold, update.Policy.Enabled)))
                imported++;
        }

        var createdDisabled = new List<BackupAlertPolicy>();
        foreach (var policy in plan.RulesToAdd)
        {
            // Creating a rule takes no enabled flag, so a rule the file holds disabled is
            // remembered here and switched off below.
            if (!await TryAsync(policy, () => _alerts.CreateAlertRuleAsync(policy.Metric, policy.Threshold, policy.Comparator)))
                continue;
            imported++;
            if (!policy.Enabled)
                createdDisabled.Add(policy);
        }

        if (createdDisabled.Count > 0)
        {
            // If listing fails, this stays empty. None of the created rules is then disabled, and
            // one error line covers them all.
            IReadOnlyList<AlertRuleData> rules = [];
            try
            {
                rules = await _alerts.ListAlertRulesAsync();
            }
            catch (RpcException ex)
            {
                ImportErrors.Add($"Could not disable {createdDisabled.Count} imported policies: {SessionErrors.Describe(ex)}");
            }

            foreach (var policy in createdDisabled)
            {
                // The created rule has no ID here. It is found as the first enabled rule with the
                // same metric, comparator (spaces trimmed) and threshold.
                if (rules.FirstOrDefault(r => r.Metric == policy.Metric && r.Comparator.Trim() == policy.Comparator.Trim()
                                              && r.Threshold == policy.Threshold && r.IsEnabled) is { } created)
                    await TryAsync(policy, () => _alerts.UpdateAlertRuleAsync(created.RuleId, policy.Threshold, isEnabled: false));
            }
        }

        return imported;
    }

    /// <summary>
    /// Only RpcException is caught and listed. Any other exception ends the whole apply.
    /// </summary>
    private async Task<bool> TryAsync(BackupAlertPolicy policy, Func<Task> call)
    {
        try
        {
            await call();
            return true;
        }
        catch (RpcException ex)
        {
            ImportErrors.Add($"Policy {SettingsBackup.Label(policy)}: {SessionErrors.Describe(ex)}");
            return false;
        }
    }
}
