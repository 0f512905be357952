using CommunityToolkit.Mvvm.ComponentModel;
using VelriNor.Console.Services;

namespace VelriNor.Console.ViewModels.Pages;

/// <summary>The "Add computer" dialog: downloads the server's agent setup into the file the user chose.</summary>
public partial class ComputerSetupDialogViewModel : ObservableObject
{
    public const string SuggestedFileName = "VelriNor-Agent-Setup.exe";

    private readonly IAgentSetupClient? _setup;

    [ObservableProperty] private bool _isDownloading;
    /// <summary>0–1 while downloading.</summary>
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string? _statusText;

    public ComputerSetupDialogViewModel(IAgentSetupClient? setup = null) =>
        _setup = setup ?? ViewServices.Get<IAgentSetupClient>();

    /// <summary>Writes the setup to <paramref name="destination"/>; <paramref name="fileName"/> names it in the status.</summary>
    public async Task<bool> DownloadAsync(Stream destination, string fileName)
    {
        if (_setup is null || IsDownloading)
            return false;
        IsDownloading = true;
        Progress = 0;
        StatusText = "Downloading agent setup…";
        try
        {
            // Reported where the download runs, so no late report can overwrite the outcome below. p is a
            // fraction, e.g. 0.42 shows as 42 %.
            await _setup.DownloadSetupAsync(destination, new Reporter(p =>
            {
                Progress = p;
                StatusText = $"Downloading agent setup… {p:P0}";
            }));
            StatusText = $"Saved {fileName}. Run it on the new computer (or use /VERYSILENT for a silent install).";
            return true;
        }
        catch (Exception ex)
        {
            StatusText = $"Download failed: {ex.Message}";
            return false;
        }
        finally
        {
            IsDownloading = false;
        }
    }

    private sealed class Reporter(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
