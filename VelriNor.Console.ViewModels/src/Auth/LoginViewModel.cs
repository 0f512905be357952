using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Grpc.Core;
using VelriNor.Console.Services;

namespace VelriNor.Console.ViewModels.Auth;

/// <summary>
/// Sign-in: the server address, the operator's email and password, the trust prompt for a server
/// certificate whose pin is not trusted yet, and the forced change of a temporary password.
/// <see cref="LoggedIn"/> fires once the session may open the shell.
/// </summary>
public partial class LoginViewModel : ObservableObject
{
    private readonly IAuthClient _auth;
    private readonly IAuthRefreshClient _refresh;
    private readonly IUserClient _users;
    private readonly IConsoleSettingsStore _settings;
    private readonly ISessionState _session;
    private readonly ISessionStore _remembered;

    [ObservableProperty] private string _serverAddress;
    [ObservableProperty] private string _email = string.Empty;
    [ObservableProperty] private string _password = string.Empty;
    [ObservableProperty] private string _newPassword = string.Empty;
    [ObservableProperty] private string _confirmNewPassword = string.Empty;
    [ObservableProperty] private bool _requiresPasswordChange;
    [ObservableProperty] private bool _isTrustPromptVisible;
    [ObservableProperty] private string? _pendingFingerprint;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _errorMessage;

    public LoginViewModel(IAuthClient auth, IAuthRefreshClient refresh, IUserClient users, IConsoleSettingsStore settings,
        ISessionState session, ISessionStore remembered)
    {
        _auth = auth;
        _refresh = refresh;
        _users = users;
        _settings = settings;
        _session = session;
        _remembered = remembered;
        _serverAddress = settings.Load().ServerAddress;
        // Prefills only the email from the remembered session; the password is never stored, so it
        // is always typed again.
        _email = remembered.Load()?.Username ?? string.Empty;
    }

    /// <summary>The operator is signed in with a password of their own.</summary>
    public event Action? LoggedIn;

    /// <summary>Signs in with the session remembered from an earlier run; false when there is none or it ended.</summary>
    public async Task<bool> TryResumeAsync(CancellationToken ct = default)
    {
        // With nothing remembered there is nothing to try, and no server call is made.
        if (_remembered.Load() is not { } remembered)
            return false;
        try
        {
            // The remembered refresh token alone opens the session; no password is involved.
            var tokens = await _refresh.RefreshAsync(remembered.Token, ct);
            _session.SetSession(tokens.AccessToken, tokens.RefreshToken, tokens.AccessTokenExpiresAt, tokens.DisplayName);
        }
        catch (Exception ex) when (ex is RpcException or HttpRequestException or UriFormatException)
        {
            // An ended or refused session (or an unreachable server) asks for the password again.
            if (ex is RpcException { StatusCode: StatusCode.Unauthenticated })
                _remembered.Clear();
            // Any other failure keeps the remembered session, so a later start can still resume
            // once the server is reachable.
            return false;
        }
        // Saves whatever refresh token the session now holds, so the next start resumes with that
        // one rather than the one just sent.
        Remember();
        LoggedIn?.Invoke();
        return true;
    }

    [RelayCommand]
    private async Task LoginAsync()
    {
        ErrorMessage = null;
        if (string.IsNullOrWhiteSpace(ServerAddress))
        {
            ErrorMessage = "Enter the server address.";
            return;
        }
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrEmpty(Password))
        {
            ErrorMessage = "Enter your email and password.";
            return;
        }
        var address = ServerAddress.Trim();
        if (!address.Contains("://", StringComparison.Ordinal))
            address = "https://" + address;
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            ErrorMessage = "Enter the server address as https://host:port.";
            return;
        }

        // The normalised address is saved before signing in, so it is kept even when sign-in
        // fails.
        var settings = _settings.Load();
        if (settings.ServerAddress != address)
        {
            settings.ServerAddress = address;
            _settings.Save(settings);
        }
        ServerAddress = address;

        IsBusy = true;
        try
        {
            var outcome = await _auth.LoginAsync(Email.Trim(), Password);
            // The untrusted pin is checked before Success, so an unknown certificate always raises
            // the prompt first; trusting it runs LoginAsync again.
            if (outcome.UntrustedServerPin is { } pin)
            {
                PendingFingerprint = pin;
                IsTrustPromptVisible = true;
            }
            else if (!outcome.Success)
            {
                ErrorMessage = outcome.ErrorMessage;
            }
            else if (outcome.MustChangePassword)
            {
                // The session stays half-open: LoggedIn waits until ChangePasswordAsync succeeds,
                // and CancelPasswordChange clears it.
                RequiresPasswordChange = true;
            }
            else
            {
                Complete();
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Trusts the offered certificate pin from now on and signs in again.</summary>
    [RelayCommand]
    private async Task TrustCertificateAsync()
    {
        if (PendingFingerprint is { } pin)
        {
            var settings = _settings.Load();
            if (!settings.TrustedServerPins.Contains(pin))
            {
                settings.TrustedServerPins.Add(pin);
                _settings.Save(settings);
            }
        }
        IsTrustPromptVisible = false;
        PendingFingerprint = null;
        // Signs in again with the same email and password. A pin already in the list is not added
        // twice.
        await LoginAsync();
    }

    [RelayCommand]
    private void RejectCertificate()
    {
        IsTrustPromptVisible = false;
        PendingFingerprint = null;
        ErrorMessage = "The server's certificate was not trusted, so you were not signed in.";
    }

    [RelayCommand]
    private async Task ChangePasswordAsync()
    {
        ErrorMessage = null;
        if (string.IsNullOrEmpty(NewPassword))
        {
            ErrorMessage = "Enter a new password.";
            return;
        }
        if (NewPassword != ConfirmNewPassword)
        {
            ErrorMessage = "The passwords do not match.";
            return;
        }

        IsBusy = true;
        try
        {
            // Password still holds the temporary password here, which the server takes as the
            // current one.
            await _users.ChangePasswordAsync(Password, NewPassword);
            Password = NewPassword;
            Complete();
        }
        catch (RpcException ex)
        {
            ErrorMessage = ex.Status.Detail;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Leaves the change form and the half-open session it came with.</summary>
    [RelayCommand]
    private void CancelPasswordChange()
    {
        // Drops the session the temporary password opened; Remember never ran for it, so nothing
        // is kept for the next start.
        _session.Clear();
        RequiresPasswordChange = false;
        NewPassword = ConfirmNewPassword = Password = string.Empty;
        ErrorMessage = null;
    }

    private void Complete()
    {
        RequiresPasswordChange = false;
        NewPassword = ConfirmNewPassword = Password = string.Empty;
        Remember();
        LoggedIn?.Invoke();
    }

    private void Remember()
    {
        // Only a non-empty refresh token is remembered. The username is trimmed the same way it
        // was when signing in.
        if (_session.RefreshToken is { Length: > 0 } token)
            _remembered.Save(new LocalSession { Token = token, Username = Email.Trim() });
    }
}
