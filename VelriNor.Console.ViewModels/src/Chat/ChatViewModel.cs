using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelriNor.Console.Services;
using VelriNor.Console.ViewModels.Sessions;

namespace VelriNor.Console.ViewModels.Chat;

/// <summary>The operator's conversations; one instance serves the chat page and the shell's badge and toasts.</summary>
public partial class ChatViewModel : ObservableObject
{
    private readonly IChatClient _client;
    private readonly ISessionWindows _windows;
    private readonly List<ChatConversationRowViewModel> _rows = [];
    private CancellationTokenSource? _watch;

    [ObservableProperty]
    private int _unreadCount;

    [ObservableProperty] private string? _searchText;
    [ObservableProperty] private string? _loadError;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    [NotifyCanExecuteChangedFor(nameof(CallCommand), nameof(ConnectCommand))]
    private ChatConversationViewModel? _selectedConversation;

    public ChatViewModel(IChatClient client, ISessionWindows windows)
    {
        _client = client;
        _windows = windows;
    }

    /// <summary>A message from a computer's user arrived: (computer id, title, body); the shell shows it as a toast.</summary>
    public event Action<string, string, string>? IncomingMessage;

    /// <summary>The conversations that match <see cref="SearchText"/>: unread first, then the latest active.</summary>
    public ObservableCollection<ChatConversationRowViewModel> Conversations { get; } = [];

    public bool HasSelection => SelectedConversation is not null;

    /// <summary>Starts the live watch; the shell calls it once signed in. A second call does nothing.</summary>
    public void Start()
    {
        if (_watch is not null)
        {
            return;
        }

        _watch = new CancellationTokenSource();
        _ = RunAsync(_watch.Token);
    }

    private async Task RunAsync(CancellationToken ct)
    {
        await RefreshAsync(ct);
        await ChatWatch.RunAsync(_client, HandleEvent, () => RefreshAsync(ct), ct);
    }

    /// <summary>Stops the watch and forgets the conversations; the shell calls it on sign-out.</summary>
    public void Stop()
    {
        _watch?.Cancel();
        _watch = null;
        Close();
        _rows.Clear();
        Show();
    }

    public Task RefreshAsync() => RefreshAsync(_watch?.Token ?? CancellationToken.None);

    private async Task RefreshAsync(CancellationToken ct)
    {
        try
        {
            var conversations = await _client.ListConversationsAsync(ct);
            if (ct.IsCancellationRequested)
            {
                return;
            }

            _rows.Clear();
            _rows.AddRange(conversations.Select(c => new ChatConversationRowViewModel(c, OpenAsync)));

            // A refresh can't know a conversation is being read, so the open one stays read.
            if (SelectedConversation is { } open && Find(open.ComputerId) is { } row)
            {
                row.UnreadCount = 0;
            }

            LoadError = null;
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            LoadError = SessionErrors.IsDenied(ex)
                ? "You don't have permission to use chat."
                : "Couldn't load conversations. Retrying…";
        }

        Show();
    }

    public void HandleEvent(ChatEventData chatEvent)
    {
        if (chatEvent.ReadComputerId is { } readId)
        {
            // Marked read on another view of this operator's account.
            if (Find(readId) is { } read)
            {
                read.UnreadCount = 0;
                Show();
            }

            return;
        }

        if (chatEvent.Message is not { } message)
        {
            return;
        }

        var row = Find(message.ComputerId);
        if (row is null)
        {
            // A conversation started since the last list load.
            row = new ChatConversationRowViewModel(
                new ChatConversationData(message.ComputerId, message.Hostname, string.Empty, null, 0), OpenAsync);
            _rows.Add(row);
        }

        if (row.LastMessageData is null || message.CreatedAt >= row.LastMessageData.CreatedAt)
        {
            row.LastMessageData = message;
        }

        var viewing = SelectedConversation?.ComputerId == message.ComputerId;
        SelectedConversation?.Apply(message);
        if (!message.IsOutgoing && !message.IsCall)
        {
            if (viewing)
            {
                _ = MarkReadOnServerAsync(message.ComputerId);
            }
            else
            {
                row.UnreadCount++;
                IncomingMessage?.Invoke(message.ComputerId, row.DisplayName, message.Text);
            }
        }

        Show();
    }

    /// <summary>Opens the conversation with <paramref name="computerId"/>, marks it read and loads its latest page.</summary>
    public async Task OpenAsync(string computerId)
    {
        if (Find(computerId) is { } row)
        {
            await OpenAsync(row);
            return;
        }

        await Open(computerId, computerId, null);
    }

    private Task OpenAsync(ChatConversationRowViewModel row) => Open(row.ComputerId, row.DisplayName, row.Status);

    private async Task Open(string computerId, string hostname, string? status)
    {
        if (SelectedConversation?.ComputerId == computerId)
        {
            return;
        }

        Close();
        var conversation = new ChatConversationViewModel(_client, computerId, hostname, status);
        SelectedConversation = conversation;
        if (Find(computerId) is { } row && row.UnreadCount > 0)
        {
            row.UnreadCount = 0;
            Show();
        }

        _ = MarkReadOnServerAsync(computerId);
        await conversation.LoadAsync();
    }

    /// <summary>Closes the open conversation, so messages arriving for it count as unread again.</summary>
    public void Close()
    {
        SelectedConversation?.Close();
        SelectedConversation = null;
    }

    private async Task MarkReadOnServerAsync(string computerId)
    {
        try
        {
            await _client.MarkReadAsync(computerId, _watch?.Token ?? CancellationToken.None);
        }
        catch (Exception)
        {
            // The next list refresh reconciles.
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void Call() => _windows.OpenVoiceCall(SelectedConversation!.ComputerId, SelectedConversation.DisplayName);

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void Connect() => _windows.OpenRemoteSession(SelectedConversation!.ComputerId, SelectedConversation.DisplayName);

    partial void OnSearchTextChanged(string? value) => Show();

    private ChatConversationRowViewModel? Find(string computerId) => _rows.FirstOrDefault(r => r.ComputerId == computerId);

    /// <summary>Lists the matching rows in order and sums the unread messages for the shell's badge.</summary>
    private void Show()
    {
        var term = SearchText?.Trim() ?? string.Empty;
        Conversations.Clear();
        foreach (var row in _rows
                     .Where(r => term.Length == 0 || r.DisplayName.Contains(term, StringComparison.OrdinalIgnoreCase))
                     .OrderByDescending(r => r.UnreadCount > 0)
                     .ThenByDescending(r => r.LastMessageData?.CreatedAt ?? DateTimeOffset.MinValue)
                     .ThenByDescending(r => r.IsOnline)
                     .ThenBy(r => r.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            Conversations.Add(row);
        }

        UnreadCount = _rows.Sum(r => r.UnreadCount);
    }
}
