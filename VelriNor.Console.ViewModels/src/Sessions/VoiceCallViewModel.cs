using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelriNor.Console.Services;

namespace VelriNor.Console.ViewModels.Sessions;

/// <summary>A voice call with a computer's user, for VoiceCallWindow: mute, the call's length, hang up (close).</summary>
public partial class VoiceCallViewModel : ObservableObject, IAsyncDisposable
{
    private readonly IRemoteSessionClient _sessions;
    private readonly IVoiceCallClient _calls;
    private readonly string _computerId;
    private readonly CancellationTokenSource _stop = new();
    private IVoiceCall? _call;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatusText))]
    private string? _statusText;

    [ObservableProperty]
    private string _durationText = "00:00";

    [ObservableProperty]
    private bool _isMuted;

    public VoiceCallViewModel(IRemoteSessionClient sessions, IVoiceCallClient calls, string computerId, string peerName)
    {
        _sessions = sessions;
        _calls = calls;
        _computerId = computerId;
        PeerName = peerName;
        // Initials come from the first letter of up to two name parts. For example, "anna-maria
        // smith" splits into anna, maria, smith and gives "AM". A name with no letters between
        // separators gives no initials.
        Initials = string.Concat(peerName.Split([' ', '-', '_', '.'], StringSplitOptions.RemoveEmptyEntries)
            .Take(2).Select(part => char.ToUpperInvariant(part[0])));
    }

    public string PeerName { get; }

    public string Initials { get; }

    public bool HasStatusText => !string.IsNullOrEmpty(StatusText);

    /// <summary>Rings the computer and counts the call's length until it ends or the window closes.</summary>
    public async Task StartAsync()
    {
        var ct = _stop.Token;
        StatusText = "Calling…";
        try
        {
            // The stop token is passed through, so closing the window while it is still ringing
            // cancels the request.
            var token = await _sessions.RequestSessionAsync(_computerId, "voice_call", ct);
            _call = _calls.StartCall(token, ct);
            // A mute chosen while the call was ringing is applied as soon as the call exists.
            _call.IsMuted = IsMuted;
            // Ended cancels the stop token, which ends the clock loop below.
            _call.Ended += OnEnded;
            StatusText = _call.HasMicrophone ? null : "No microphone found: you can listen but not speak.";

            var clock = Stopwatch.StartNew();
            // The text comes from the stopwatch, not from counting ticks, so a late tick doesn't
            // make the clock drift.
            using var tick = new PeriodicTimer(TimeSpan.FromSeconds(1));
            while (await tick.WaitForNextTickAsync(ct))
            {
                var elapsed = clock.Elapsed;
                // For example, 75 seconds shows "01:15", and 3725 seconds shows "1:02:05".
                DurationText = elapsed.TotalHours >= 1 ? elapsed.ToString(@"h\:mm\:ss") : elapsed.ToString(@"mm\:ss");
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Ended or hung up.
        }
        catch (Exception ex)
        {
            StatusText = SessionErrors.Describe(ex);
        }
    }

    private void OnEnded()
    {
        // The status is set before cancelling so that "Call ended." is what remains shown.
        StatusText = "Call ended.";
        _stop.Cancel();
    }

    [RelayCommand]
    private void ToggleMute() => IsMuted = !IsMuted;

    partial void OnIsMutedChanged(bool value)
    {
        // Before the call starts, _call is null and the choice waits in IsMuted.
        if (_call is not null)
            _call.IsMuted = value;
    }

    /// <summary>Hangs up (the window closed).</summary>
    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops the clock loop and any pending request before the call is
        // released.
        _stop.Cancel();
        if (_call is not null)
            await _call.DisposeAsync();
    }
}
