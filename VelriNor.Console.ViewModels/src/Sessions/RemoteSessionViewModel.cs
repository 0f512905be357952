using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Grpc.Core;
using VelriNor.Console.Services;
using VelriNor.Console.ViewModels.Chat;

namespace VelriNor.Console.ViewModels.Sessions;

/// <summary>
/// One remote-control session with a computer, for RemoteSessionWindow: its screen frames, the
/// operator's mouse and keys (Windows virtual-key codes), clipboard, power and restriction actions,
/// and the computer user's chat messages while the window is open.
/// </summary>
public partial class RemoteSessionViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>The picture asked for at the start: the portal's "balanced" preset.</summary>
    private const int MaxDimension = 1366;
    private const int JpegQuality = 55;

    /// <summary>Shift, Ctrl and Alt (left, right) and the Windows keys, as the window maps them.</summary>
    private static readonly int[] ModifierKeys = [0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5, 0x5B, 0x5C];

    private readonly IRemoteSessionClient _sessions;
    private readonly IComputerDirectoryClient _computers;
    private readonly IChatClient _chat;
    private readonly string _computerId;
    private readonly CancellationTokenSource _stop = new();
    private IRemoteScreenSession? _session;

    [ObservableProperty]
    private Bitmap? _currentFrame;

    [ObservableProperty]
    private string _remoteOsSummary = string.Empty;

    [ObservableProperty]
    private string? _username;

    [ObservableProperty]
    private string? _lastActionMessage;

    /// <summary>What the screen shows while no picture has come: the wait for the computer, or why the session ended.</summary>
    [ObservableProperty]
    private string? _statusText;

    [ObservableProperty]
    private string? _chatStatus;

    /// <summary>"info" while a chat message from the computer's user is shown.</summary>
    [ObservableProperty]
    private string? _chatStatusTone;

    [ObservableProperty]
    private bool _isConnected;

    public RemoteSessionViewModel(IRemoteSessionClient sessions, IComputerDirectoryClient computers, IChatClient chat,
        string computerId, string hostname)
    {
        _sessions = sessions;
        _computers = computers;
        _chat = chat;
        _computerId = computerId;
        Hostname = hostname;
    }

    public string Hostname { get; }

    /// <summary>Text copied on the computer, for this computer's clipboard. Nothing raises it yet: the
    /// session's stream from the computer carries only frames.</summary>
    public event Action<string>? RemoteClipboardChanged;

    /// <summary>The computer's user wrote in chat; the window flashes when it is not in front.</summary>
    public event Action? NewIncomingChatMessage;

    /// <summary>Opens the session and shows its frames until it ends or the window closes.</summary>
    public async Task ConnectAsync()
    {
        var ct = _stop.Token;
        StatusText = $"Connecting to {Hostname}…";
        _ = ChatWatch.RunAsync(_chat, OnChatEvent, () => Task.CompletedTask, ct);
        try
        {
            var summary = (await _computers.GetComputerDetailAsync(_computerId, ct)).Summary;
            RemoteOsSummary = $"{summary.OsName} {summary.OsVersion}".Trim();
        }
        catch (RpcException)
        {
            // The session runs without the OS line.
        }

        try
        {
            var token = await _sessions.RequestSessionAsync(_computerId, "remote_control", ct);
            _session = _sessions.OpenSession(token, ct);
            IsConnected = true;
            StatusText = $"Waiting for {Hostname} to show its screen…";
            await _session.SendQualityAsync(MaxDimension, JpegQuality);
            await foreach (var frame in _session.Frames.WithCancellation(ct))
            {
                StatusText = null;
                var previous = CurrentFrame;
                using (var jpeg = new MemoryStream(frame.JpegData))
                    CurrentFrame = new Bitmap(jpeg);
                previous?.Dispose();
            }

            LastActionMessage = StatusText = "The remote session ended.";
        }
        catch (Exception) when (ct.IsCancellationRequested)
        {
            // The window closed.
        }
        catch (OperationCanceledException)
        {
            // The channel reports the server's end of the wait (DeadlineExceeded) as a cancellation.
            LastActionMessage = StatusText = $"{Hostname} did not join the session in time.";
        }
        catch (Exception ex)
        {
            LastActionMessage = StatusText = SessionErrors.Describe(ex);
        }
        finally
        {
            IsConnected = false;
        }
    }

    private void OnChatEvent(ChatEventData chatEvent)
    {
        if (chatEvent.Message is not { IsOutgoing: false } message || message.ComputerId != _computerId)
            return;

        ChatStatus = $"{message.Sender ?? Hostname}: {message.Text}";
        ChatStatusTone = "info";
        NewIncomingChatMessage?.Invoke();
    }

    public Task OnMouseMoveAsync(double fx, double fy) => SendAsync(s => s.SendMouseAsync(fx, fy, false, false, false, false, 0));

    public Task OnMouseButtonAsync(double fx, double fy, bool left, bool leftUp, bool right, bool rightUp)
        => SendAsync(s => s.SendMouseAsync(fx, fy, left, leftUp, right, rightUp, 0));

    public Task OnMouseWheelAsync(double fx, double fy, int wheelDeltaY)
        => SendAsync(s => s.SendMouseAsync(fx, fy, false, false, false, false, wheelDeltaY));

    /// <summary>A key the window could not map arrives as 0 and is not sent.</summary>
    public Task OnKeyAsync(int vk, bool isKeyDown) => vk == 0 ? Task.CompletedTask : SendAsync(s => s.SendKeyboardAsync(vk, isKeyDown));

    /// <summary>Releases every modifier on the computer, for keys let go while the window was not in front.</summary>
    public async Task ReleaseAllModifiersAsync()
    {
        foreach (var vk in ModifierKeys)
            await SendAsync(s => s.SendKeyboardAsync(vk, false));
    }

    public async Task SendClipboardToRemoteAsync(string text)
    {
        if (await SendAsync(s => s.SendClipboardAsync(text)))
            LastActionMessage = "Clipboard sent to the remote computer.";
    }

    /// <summary>"Check remote clipboard": the session carries no clipboard back from the computer.</summary>
    public void CheckRemoteClipboard() =>
        LastActionMessage = "The remote computer's clipboard can't be read over this session.";

    public async Task SendPowerActionAsync(PowerActionKind action)
    {
        if (await SendAsync(s => s.SendPowerActionAsync(action)))
            LastActionMessage = $"Sent {action} to {Hostname}.";
    }

    public async Task SendRestrictionActionAsync(RestrictionActionKind action)
    {
        if (await SendAsync(s => s.SendRestrictionActionAsync(action)))
            LastActionMessage = $"Sent {action} to {Hostname}.";
    }

    /// <summary>One control message; input while not connected is dropped, and a failed send is shown.</summary>
    private async Task<bool> SendAsync(Func<IRemoteScreenSession, Task> send)
    {
        if (_session is not { } session || !IsConnected)
            return false;
        try
        {
            await send(session);
            return true;
        }
        catch (Exception ex)
        {
            if (!_stop.IsCancellationRequested)
                LastActionMessage = SessionErrors.Describe(ex);
            return false;
        }
    }

    /// <summary>Ends the session (the window closed).</summary>
    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        if (_session is not null)
            await _session.DisposeAsync();
        CurrentFrame?.Dispose();
    }
}
