using System.Diagnostics;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelriNor.Console.Services;

namespace VelriNor.Console.ViewModels.Pages;

/// <summary>Help and support: the support address, an email with the diagnostics filled in, and the diagnostics to copy.</summary>
public partial class SupportViewModel : PageViewModel
{
    /// <summary>The diagnostics' app-name line.</summary>
    public const string AppName = "VelriNor Console";

    /// <summary>The console's version: the informational part of the program's version, without the source revision.</summary>
    public static string ConsoleVersion { get; } =
        (Assembly.GetEntryAssembly() ?? typeof(SupportViewModel).Assembly)
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? "unknown";

    private readonly ILicenseStatusMonitor _license;
    private readonly IUserClient _users;
    private string? _userEmail;

    [ObservableProperty] private string _supportEmail = string.Empty;
    [ObservableProperty] private string _diagnostics = string.Empty;

    public SupportViewModel(ILicenseStatusMonitor license, IUserClient users)
    {
        _license = license;
        _users = users;
        Build();
    }

    public IReadOnlyList<string> Checklist => SupportInfo.BeforeYouContactUs;

    public override async Task OnNavigatedToAsync(string? computerId)
    {
        try
        {
            _userEmail ??= (await _users.GetCurrentUserAsync()).Email;
            // A fresh licence read (at most a minute old), so the diagnostics don't show a stale one.
            await _license.GetAsync(TimeSpan.FromMinutes(1));
        }
        catch (Exception)
        {
            // The diagnostics say what is unknown.
        }

        Build();
    }

    private void Build()
    {
        SupportEmail = SupportInfo.SupportEmail(_license.Current);
        Diagnostics = SupportInfo.BuildDiagnostics(AppName, ConsoleVersion, _license.Current, _userEmail);
    }

    /// <summary>Opens the mail app with the support address, subject and diagnostics filled in.</summary>
    [RelayCommand]
    private void SendEmail()
    {
        try
        {
            Process.Start(new ProcessStartInfo(SupportInfo.SupportMailto(_license.Current, Diagnostics)) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // No mail app: the address and the diagnostics stay on the page to copy.
        }
    }
}
