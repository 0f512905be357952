using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelriNor.Console.Services;

namespace VelriNor.Console.ViewModels.Chat;

/// <summary>One computer in the conversation list.</summary>
public partial class ChatConversationRowViewModel : ObservableObject
{
    private readonly Func<ChatConversationRowViewModel, Task> _open;

    /// <summary>
    /// Status feeds both ComputerAvailability and Availability, so both are re-announced when it
    /// changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ComputerAvailability), nameof(Availability))]
    private string _status;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LastMessage), nameof(Availability))]
    private ChatMessageData? _lastMessageData;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnread))]
    private int _unreadCount;

    public ChatConversationRowViewModel(ChatConversationData data, Func<ChatConversationRowViewModel, Task> open)
    {
        ComputerId = data.ComputerId;
        DisplayName = data.Hostname;
        _status = data.Status;
        _lastMessageData = data.LastMessage;
        _unreadCount = data.UnreadCount;
        _open = open;
    }

    public string ComputerId { get; }
    public string DisplayName { get; }
    /// <summary>
    /// An empty host name shows "?".
    /// </summary>
    public string AvatarInitials => Initial(DisplayName);
    /// <summary>
    /// StatusText turns "ONLINE" or "online" into "Online"; a null or empty status gives empty
    /// text.
    /// </summary>
    public string ComputerAvailability => StatusText(Status);
    public bool HasUnread => UnreadCount > 0;
    /// <summary>
    /// Compared ignoring case, so "Online" and "ONLINE" both count.
    /// </summary>
    public bool IsOnline => string.Equals(Status, "online", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A call entry shows its call text. Outgoing messages get a "You: " prefix, and an empty
    /// conversation reads "No messages yet".
    /// </summary>
    public string LastMessage => LastMessageData is not { } m ? "No messages yet"
        : m.IsCall ? ChatBubbleViewModel.CallText(m)
        : m.IsOutgoing ? "You: " + m.Text : m.Text;

    /// <summary>When the last message came, or the computer's status before there is one.</summary>
    public string Availability => LastMessageData is { } m
        ? ChatBubbleViewModel.TimeText(m.CreatedAt, DateTimeOffset.Now)
        : StatusText(Status);

    [RelayCommand]
    private Task OpenAsync() => _open(this);

    /// <summary>The first letter of the host name, for the avatar.</summary>
    public static string Initial(string hostname) =>
        hostname.Length > 0 ? char.ToUpperInvariant(hostname[0]).ToString() : "?";

    /// <summary>"online" as "Online".</summary>
    public static string StatusText(string? status) =>
        string.IsNullOrEmpty(status) ? string.Empty : char.ToUpperInvariant(status[0]) + status[1..].ToLowerInvariant();
}
