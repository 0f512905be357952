using CommunityToolkit.Mvvm.Input;

namespace VelriNor.Console.ViewModels.Pages;

/// <summary>One server certificate pin the console trusts.</summary>
public partial class TrustedPinViewModel(string fingerprint, Action<TrustedPinViewModel> forget)
{
    public string Fingerprint { get; } = fingerprint;

    [RelayCommand]
    private void Forget() => forget(this);
}
