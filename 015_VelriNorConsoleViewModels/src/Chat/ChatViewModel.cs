using CommunityToolkit.Mvvm.ComponentModel;

namespace VelriNor.Console.ViewModels.Chat;

/// <summary>The operator's conversations; one instance serves the chat page and the shell's badge and toasts.</summary>
public partial class ChatViewModel : ObservableObject
{
    [ObservableProperty]
    private int _unreadCount;

    /// <summary>A message from a computer's user arrived: (computer id, title, body); the shell shows it as a toast.</summary>
    public event Action<string, string, string>? IncomingMessage;
}
