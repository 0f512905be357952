using VelriNor.Console.Services;
using VelriNor.Console.ViewModels.Chat;

namespace VelriNor.WebPortal.Services;

/// Conversation list state shared by the operator's inbox and the left
/// navigation badge.
public sealed class ChatInbox(IChatClient client) : IDisposable
{
    private readonly CancellationTokenSource _cts = new();
    private readonly Lock _gate = new();
    private readonly List<ChatConversation> _rows = [];
    private bool _started;

    /// True once the first list load has returned.
    public bool IsLoaded { get; private set; }

    /// Why the inbox could not load; null when it is showing real data.
    public string? Error { get; private set; }

    public event Action? Changed;

    /// A message arrived for some conversation.
    public event Action<ChatMessageData>? MessageReceived;

    /// The conversation the operator has open, so an arriving message there
    /// is read rather than counted as unread.
    public string? ViewingComputerId { get; set; }

    /// Unread messages summed across every conversation, for the nav badge.
    public int TotalUnread
    {
        get
        {
            using var _ = _gate.EnterScope();
            return _rows.Sum(r => r.UnreadCount);
        }
    }

    public void Start()
    {
        // Only the first call starts the list load and the event watch; later calls do nothing.
        if (_started)
        {
            return;
        }

        _started = true;
        _ = StartAsync();
    }

    private async Task StartAsync()
    {
        // The first list load completes before watching starts, and RefreshAsync is passed on as
        // the reload callback.
        await RefreshAsync();
        await ChatWatch.RunAsync(client, HandleEvent, RefreshAsync, _cts.Token);
    }

    public ChatConversation? Find(string computerId)
    {
        using var _ = _gate.EnterScope();
        return _rows.FirstOrDefault(r => r.ComputerId == computerId);
    }

    /// Filters and orders on a snapshot, so neither can see a refresh half
    /// applied.
    public IReadOnlyList<ChatConversation> List(string? search = null)
    {
        var term = search?.Trim() ?? string.Empty;
        using var _ = _gate.EnterScope();
        // Unread conversations come first, then the newest message, then online ones, then host
        // name; conversations without messages sort after all that have one.
        return _rows
            .Where(r => term.Length is 0 || r.Hostname.Contains(term, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(r => r.UnreadCount > 0)
            .ThenByDescending(r => r.LastMessage?.CreatedAt ?? DateTimeOffset.MinValue)
            .ThenByDescending(r => r.IsOnline)
            .ThenBy(r => r.Hostname, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public async Task RefreshAsync()
    {
        try
        {
            var conversations = await client.ListConversationsAsync(_cts.Token);
            // The fetch is awaited outside the gate, and only the swap of rows is done while
            // holding it.
            lock (_gate)
            {
                _rows.Clear();
                _rows.AddRange(conversations.Select(c =>
                    new ChatConversation(c.ComputerId, c.Hostname, c.Status, c.LastMessage, c.UnreadCount)));

                // A refresh cannot know a conversation is being read, so the
                // open one stays read.
                if (ViewingComputerId is { } viewing &&
                    _rows.FirstOrDefault(r => r.ComputerId == viewing) is { } open)
                {
                    open.UnreadCount = 0;
                }
            }

            Error = null;
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested)
        {
            // Cancellation from Dispose returns without raising Changed; any other
            // OperationCanceledException is not caught here and propagates to the caller.
            return;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Error = ChatThread.IsDenied(ex)
                ? "You don't have permission to use chat."
                : "Couldn't load conversations. Retrying…";
        }

        // Set after a failure as well, so the view shows the error instead of waiting on the first
        // load.
        IsLoaded = true;
        Changed?.Invoke();
    }

    public void HandleEvent(ChatEventData chatEvent)
    {
        if (chatEvent.ReadComputerId is { } readId)
        {
            // Marked read on another view of this operator's account.
            SetUnread(readId, 0);
            return;
        }

        if (chatEvent.Message is not { } message)
        {
            return;
        }

        // Decided under the gate, but the server call and both events run after it is released.
        var markRead = false;
        lock (_gate)
        {
            var conversation = _rows.FirstOrDefault(r => r.ComputerId == message.ComputerId);
            if (conversation is null)
            {
                // A conversation started since the last list load.
                conversation = new ChatConversation(message.ComputerId, message.Hostname, string.Empty, null, 0);
                // Created with an empty status, so it shows as offline until the next refresh.
                _rows.Add(conversation);
            }

            // An older message arriving late never replaces a newer preview; equal times take the
            // later arrival.
            if (conversation.LastMessage is null || message.CreatedAt >= conversation.LastMessage.CreatedAt)
            {
                conversation.LastMessage = message;
            }

            // The operator's own sends and call entries never count as unread.
            if (!message.IsOutgoing && !message.IsCall)
            {
                if (ViewingComputerId == message.ComputerId)
                {
                    markRead = true;
                }
                else
                {
                    conversation.UnreadCount++;
                }
            }
        }

        if (markRead)
        {
            _ = MarkReadOnServerAsync(message.ComputerId);
        }

        Changed?.Invoke();
        MessageReceived?.Invoke(message);
    }

    /// Clears the badge and tells the server, so the operator's other open
    /// views agree.
    public Task MarkReadAsync(string computerId)
    {
        SetUnread(computerId, 0);
        return MarkReadOnServerAsync(computerId);
    }

    private async Task MarkReadOnServerAsync(string computerId)
    {
        try
        {
            await client.MarkReadAsync(computerId, _cts.Token);
        }
        catch (Exception)
        {
            // The next list refresh will reconcile.
        }
    }

    private void SetUnread(string computerId, int count)
    {
        lock (_gate)
        {
            var conversation = _rows.FirstOrDefault(r => r.ComputerId == computerId);
            // An unchanged count raises no Changed event.
            if (conversation is null || conversation.UnreadCount == count)
            {
                return;
            }

            conversation.UnreadCount = count;
        }

        Changed?.Invoke();
    }

    /// <summary>
    /// Cancels the watch and every in-flight call that shares this token.
    /// </summary>
    public void Dispose() => _cts.Cancel();
}
