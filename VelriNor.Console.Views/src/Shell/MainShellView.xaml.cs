using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using VelriNor.Console.ViewModels.Shell;

namespace VelriNor.Console.Views.Shell;

public partial class MainShellView : UserControl
{
    /// <summary>
    /// Fields mirror the native FLASHWINFO layout; keep their order and types unchanged.
    /// RemoteSessionWindow flashes the taskbar with it.
    /// </summary>
    internal struct FlashWInfo
    {
        public uint cbSize;
        public nint hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }
}
