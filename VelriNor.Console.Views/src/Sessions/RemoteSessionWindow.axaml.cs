using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.VisualTree;
using VelriNor.Console.Services;
using VelriNor.Console.ViewModels.Sessions;
using VelriNor.Console.Views.Controls;
using System.Runtime.InteropServices;
using FLASHWINFO = VelriNor.Console.Views.Shell.MainShellView.FlashWInfo;

namespace VelriNor.Console.Views.Sessions;

public partial class RemoteSessionWindow : Window
{
    /// <summary>
    /// These are the Win32 FlashWindowEx flags. FLASHW_ALL flashes both the caption and the taskbar
    /// button.
    /// </summary>
    private const uint FLASHW_ALL = 3;
    private const uint FLASHW_TIMERNOFG = 12;

    /// <summary>
    /// Actions in this set need a confirmation dialog before they are sent. Any other
    /// PowerActionKind goes out immediately.
    /// </summary>
    private static readonly HashSet<PowerActionKind> DisruptiveActions = new()
    {
        PowerActionKind.PowerOff,
        PowerActionKind.Reboot,
        PowerActionKind.Standby,
        PowerActionKind.Hibernate,
        PowerActionKind.LogOff,
    };

    // Tracks which keys were forwarded as keydown events, so the matching keyup is only forwarded when the keydown actually
    // reached the remote desktop -- releasing a key that was never pressed there (e.g. one handled by the local UI) can knock
    // the remote session's input state out of whack.
    private readonly HashSet<Key> _forwardedKeys = [];

    // Keys whose keydown is still waiting on the clipboard; a keyup arriving meanwhile is sent right after that keydown.
    private readonly HashSet<Key> _keyDownsInFlight = [];

    private bool _closeConfirmed;
    private bool _confirmingClose;

    [DllImport("user32.dll", EntryPoint = "FlashWindowEx")]
    private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

    /// <summary>
    /// This is null when DataContext is unset or is another type, and every handler tolerates that.
    /// </summary>
    private RemoteSessionViewModel? ViewModel => DataContext as RemoteSessionViewModel;

    public RemoteSessionWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Closes the window directly -- for use when a new window is replacing this one for the same session, so the usual
    /// "are you sure you want to end this session?" prompt doesn't fire for what's really just an in-place swap of the window.
    /// </summary>
    public void CloseWithoutConfirmation()
    {
        _closeConfirmed = true;
        Close();
    }

    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // Only a user-initiated close of a connected session prompts. Owner closing, app or OS
        // shutdown, and sessions that are already disconnected close straight away.
        if (_closeConfirmed || e.CloseReason != WindowCloseReason.WindowClosing || ViewModel is not { IsConnected: true })
        {
            return;
        }

        // Cancel has to be set before the first await, because the window reads it as soon as this
        // handler yields. Every later exit leaves the window open until Close() is called again.
        e.Cancel = true;   // hold off for confirmation before actually closing
        // A second close request while the dialog is still open is cancelled without opening
        // another dialog.
        if (_confirmingClose)
        {
            return;
        }

        _confirmingClose = true;
        try
        {
            bool confirmed = await ConfirmDialog.ShowAsync(this,
                title: "End session",
                message: $"End the remote session with {ViewModel.Hostname}?",
                confirmLabel: "End session");
            if (confirmed)
            {
                // Close() re-enters OnClosing, and this flag lets that second pass through without
                // another prompt.
                _closeConfirmed = true;
                Close();
            }
        }
        finally
        {
            _confirmingClose = false;
        }
    }

    /// <summary>
    /// The view model is disposed only after the window has actually closed, so a cancelled close
    /// keeps the session alive.
    /// </summary>
    private async void OnClosed(object? sender, EventArgs e)
    {
        if (ViewModel is not null)
        {
            await ViewModel.DisposeAsync();
        }
    }

    private void OnActivated(object? sender, EventArgs e)
    {
        RemoteImage.Focus();
        if (ViewModel is not null)
        {
            // Once per window however often it is activated.
            ViewModel.RemoteClipboardChanged -= OnRemoteClipboardChanged;
            ViewModel.NewIncomingChatMessage -= OnNewIncomingChatMessage;
            ViewModel.RemoteClipboardChanged += OnRemoteClipboardChanged;
            ViewModel.NewIncomingChatMessage += OnNewIncomingChatMessage;
        }
    }

    // Keyups for keys still held down won't reach this window once it loses focus, so everything is released on the remote side.
    private void OnDeactivated(object? sender, EventArgs e)
    {
        // After this, keyups for keys held across the focus loss are dropped, because the remote
        // side has already been told to release modifiers.
        _forwardedKeys.Clear();
        ViewModel?.ReleaseAllModifiersAsync();
    }

    // True when the event originated inside the drawer (settings, etc.) or in a local text box, so the event should reach that
    // local UI instead of being forwarded to the remote desktop.
    private bool IsLocalInput(KeyEventArgs e)
    {
        if (IsWithinLocalInputContext(e.Source as Visual))
        {
            return true;
        }

        // The focused element is checked as well as the source, so typing in a drawer text box
        // stays local.
        return IsWithinLocalInputContext(FocusManager?.GetFocusedElement() as Visual);
    }

    private bool IsWithinLocalInputContext(Visual? visual)
    {
        return visual is not null
            && (visual is TextBox
                || visual.FindAncestorOfType<TextBox>() is not null
                || visual == Drawer
                || visual.GetVisualAncestors().Contains(Drawer));
    }

    private async void OnKeyDown(object? sender, KeyEventArgs e)
    {
        RemoteSessionViewModel? vm = ViewModel;
        if (vm is null || IsLocalInput(e))
        {
            return;
        }

        // Handled is set before the clipboard await; once the handler yields, routing has already
        // moved on.
        e.Handled = true;
        // Auto-repeat keydowns add the same key again, and the set ignores the duplicate, so one
        // keyup releases it.
        _forwardedKeys.Add(e.Key);   // the matching keyup is forwarded too, so the remote side sees a complete press/release pair

        // Ctrl+V is special-cased: a Set Clipboard Text command goes out ahead of the keypress, so the remote clipboard gets the
        // local one's content before the "paste" keystroke reaches it -- otherwise the paste on the remote side picks up whatever
        // was last on the remote clipboard, not what's in ours right now.
        bool releasedMeanwhile = false;
        if (e.Key == Key.V && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            _keyDownsInFlight.Add(e.Key);
            try
            {
                IClipboard? clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                string? text = clipboard is not null ? await clipboard.TryGetTextAsync() : null;
                if (!string.IsNullOrEmpty(text))
                {
                    await vm.SendClipboardToRemoteAsync(text);
                }
            }
            catch
            {
                // clipboard access isn't available on every platform / in every situation; paste just won't be forwarded rather
                // than crashing the key handler.
            }

            releasedMeanwhile = !_keyDownsInFlight.Remove(e.Key);
        }

        vm.OnKeyAsync(ToVirtualKeyCode(e.Key), isKeyDown: true);
        if (releasedMeanwhile)
        {
            vm.OnKeyAsync(ToVirtualKeyCode(e.Key), isKeyDown: false);
        }
    }

    private void OnKeyUp(object? sender, KeyEventArgs e)
    {
        if (_keyDownsInFlight.Remove(e.Key))
        {
            _forwardedKeys.Remove(e.Key);
            e.Handled = true;
            return;
        }

        // Keys that went to local UI, or that were pressed before the last deactivation cleared
        // the set, are never reported as released to the remote side.
        if (!_forwardedKeys.Remove(e.Key))
        {
            return;
        }

        e.Handled = true;
        ViewModel?.OnKeyAsync(ToVirtualKeyCode(e.Key), isKeyDown: false);
    }

    private void OnNewIncomingChatMessage()
    {
        // "If the window is in the foreground, don't do this."
        if (IsActive)
        {
            return;
        }

        // FlashWindowEx is the Windows taskbar's; elsewhere nothing is flashed.
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // There is no native handle when no platform window exists, and then nothing is flashed.
        nint hwnd = TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        FLASHWINFO info = new FLASHWINFO
        {
            cbSize = (uint)Marshal.SizeOf<FLASHWINFO>(),
            hwnd = hwnd,
            dwFlags = FLASHW_ALL | FLASHW_TIMERNOFG,   // flash the taskbar button until the window regains foreground, then stop
            uCount = 5,
            dwTimeout = 0,
        };
        _ = FlashWindowEx(ref info);
    }

    private void OnRemoteClipboardChanged(string text)
    {
        // Only copied into the local clipboard while this window has focus, so the user copying something for us doesn't quietly
        // claim their own clipboard out from under them while they're elsewhere.
        if (!IsActive)
        {
            return;
        }

        IClipboard? clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        _ = clipboard?.SetTextAsync(text);   // fire and forget -- clipboard access isn't critical enough to await
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        (double fx, double fy) = ToFraction(e.GetPosition(RemoteImage));
        ViewModel?.OnMouseMoveAsync(fx, fy);
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        RemoteImage.Focus();   // so keyboard input for this window doesn't keep going to wherever it was before the click

        PointerPoint point = e.GetCurrentPoint(RemoteImage);
        (double fx, double fy) = ToFraction(point.Position);
        ViewModel?.OnMouseButtonAsync(
            fx,
            fy,
            left: point.Properties.IsLeftButtonPressed,
            leftUp: false,
            right: point.Properties.IsRightButtonPressed,
            rightUp: false);
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        (double fx, double fy) = ToFraction(e.GetPosition(RemoteImage));
        // The release event no longer reports the button as pressed, so the initially pressed
        // button decides which "up" flag is set.
        bool isLeft = e.InitialPressMouseButton == MouseButton.Left;
        ViewModel?.OnMouseButtonAsync(fx, fy, left: false, leftUp: isLeft, right: false, rightUp: e.InitialPressMouseButton == MouseButton.Right);
    }

    private void OnPointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        (double fx, double fy) = ToFraction(e.GetPosition(RemoteImage));
        // One wheel notch gives a Delta.Y of 1, which is sent as 120. The cast truncates, so a
        // fractional touchpad delta such as 0.004 becomes 0.
        ViewModel?.OnMouseWheelAsync(fx, fy, wheelDeltaY: (int)(e.Delta.Y * 120));
    }

    private void OnCloseClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();

    private void OnSettingsButtonClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Drawer.IsVisible = !Drawer.IsVisible;

    private async void OnSendLocalClipboardClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        IClipboard? clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        string? text = clipboard is not null ? await clipboard.TryGetTextAsync() : null;
        if (!string.IsNullOrEmpty(text) && ViewModel is not null)
        {
            await ViewModel.SendClipboardToRemoteAsync(text);
        }
    }

    private void OnCheckRemoteClipboardClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => ViewModel?.CheckRemoteClipboard();

    private async void OnPowerActionClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string actionName } || ViewModel is null)
        {
            return;
        }

        // Button Tags in the XAML must match PowerActionKind member names exactly, because
        // Enum.Parse throws on any other string.
        PowerActionKind action = Enum.Parse<PowerActionKind>(actionName);
        if (DisruptiveActions.Contains(action))
        {
            bool confirmed = await ConfirmDialog.ShowAsync(this,
                title: "Confirm action",
                message: $"This will {ActionDescription(action)} on {ViewModel.Hostname} immediately, without warning the person using it. Continue?",
                confirmLabel: ActionDescription(action));
            if (!confirmed)
            {
                return;
            }
        }

        await ViewModel.SendPowerActionAsync(action);
    }

    private static string ActionDescription(PowerActionKind action) => action switch
    {
        PowerActionKind.PowerOff => "power off",
        PowerActionKind.Reboot => "reboot",
        PowerActionKind.Standby => "put to standby",
        PowerActionKind.Hibernate => "hibernate",
        PowerActionKind.LogOff => "log off",
        _ => action.ToString(),
    };

    private void OnRestrictionActionClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string actionName } || ViewModel is null)
        {
            return;
        }

        // Tags must match RestrictionActionKind member names exactly, because Enum.Parse throws on
        // any other string.
        RestrictionActionKind action = Enum.Parse<RestrictionActionKind>(actionName);
        ViewModel.SendRestrictionActionAsync(action);
    }

    // Maps an on-screen pointer position over the rendered image to a 0-1 fraction of the image, which is what the remote side
    // expects regardless of how the image happens to be scaled here.
    private (double fx, double fy) ToFraction(Point position)
    {
        Rect bounds = RemoteImage.Bounds;
        // Before layout the bounds are zero, and (0, 0) is returned to avoid dividing by zero.
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return (0, 0);
        }

        // The pointer events come from the whole panel, so positions outside the image are clamped
        // to its edge. With bounds of 900x600, (450, 300) gives (0.5, 0.5) and (-20, 700) gives
        // (0, 1).
        return (
            Math.Clamp(position.X / bounds.Width, 0, 1),
            Math.Clamp(position.Y / bounds.Height, 0, 1));
    }

    // Maps an Avalonia key to the Windows virtual-key code the remote client expects. Covers the common cases (letters, digits,
    // control keys, modifiers, navigation, function keys, and the OEM keys); anything not covered maps to 0 rather than a wrong code.
    private static int ToVirtualKeyCode(Key key) => key switch
    {
        Key.Back => 0x08,
        Key.Tab => 0x09,
        Key.Clear => 0x0C,
        Key.Enter => 0x0D,
        Key.Pause => 0x13,
        Key.CapsLock => 0x14,
        Key.Escape => 0x1B,
        Key.Space => 0x20,
        Key.PageUp => 0x21,
        Key.PageDown => 0x22,
        Key.End => 0x23,
        Key.Home => 0x24,
        Key.Left => 0x25,
        Key.Up => 0x26,
        Key.Right => 0x27,
        Key.Down => 0x28,
        Key.PrintScreen => 0x2C,
        Key.Insert => 0x2D,
        Key.Delete => 0x2E,
        Key.LWin => 0x5B,
        Key.RWin => 0x5C,
        Key.Apps => 0x5D,
        Key.Multiply => 0x6A,
        Key.Add => 0x6B,
        Key.Separator => 0x6C,
        Key.Subtract => 0x6D,
        Key.Decimal => 0x6E,
        Key.Divide => 0x6F,
        Key.NumLock => 0x90,
        Key.Scroll => 0x91,
        Key.LeftShift => 0xA0,
        Key.RightShift => 0xA1,
        Key.LeftCtrl => 0xA2,
        Key.RightCtrl => 0xA3,
        Key.LeftAlt => 0xA4,
        Key.RightAlt => 0xA5,
        Key.OemSemicolon => 0xBA,
        Key.OemPlus => 0xBB,
        Key.OemComma => 0xBC,
        Key.OemMinus => 0xBD,
        Key.OemPeriod => 0xBE,
        Key.OemQuestion => 0xBF,
        Key.OemTilde => 0xC0,
        Key.OemOpenBrackets => 0xDB,
        Key.OemPipe => 0xDC,
        Key.OemCloseBrackets => 0xDD,
        Key.OemQuotes => 0xDE,
        Key.OemBackslash => 0xE2,
        >= Key.D0 and <= Key.D9 => (int)key - (int)Key.D0 + 0x30,
        >= Key.A and <= Key.Z => (int)key - (int)Key.A + 0x41,
        >= Key.NumPad0 and <= Key.NumPad9 => (int)key - (int)Key.NumPad0 + 0x60,
        >= Key.F1 and <= Key.F24 => (int)key - (int)Key.F1 + 0x70,
        _ => 0,
    };
}
