using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelriNor.Console.Services;
using VelriNor.Console.ViewModels.Sessions;

namespace VelriNor.Console.ViewModels.Chat;

/// <summary>
/// One open conversation: its history a page at a time (older pages inserted at the top), the
/// composer and the messages that arrive while it is open.
/// </summary>
public partial class ChatConversationViewModel : ObservableObject
{
    public const int PageSize = 50;
    public const int MaxLength = 4000;

    private readonly IChatClient _client;
    private readonly CancellationTokenSource _cts = new();
    private readonly HashSet<string> _ids = [];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private string? _draft;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private bool _isSending;

    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _hasMore;

    public ChatConversationViewModel(IChatClient client, string computerId, string hostname, string? status)
    {
        _client = client;
        ComputerId = computerId;
        DisplayName = hostname;
        Availability = ChatConversationRowViewModel.StatusText(status);
    }

    public string ComputerId { get; }
    public string DisplayName { get; }
    public string AvatarInitials => ChatConversationRowViewModel.Initial(DisplayName);
    public string Availability { get; }

    /// <summary>Oldest first.</summary>
    public ObservableCollection<ChatBubbleViewModel> Messages { get; } = [];

    public async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            var page = await _client.GetHistoryAsync(ComputerId, null, PageSize, _cts.Token);
            InsertAtTop(page.Messages);
            HasMore = page.HasMore;
            ErrorMessage = null;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            ErrorMessage = SessionErrors.IsDenied(ex)
                ? "You don't have permission to read this conversation."
                : "Couldn't load the chat history.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Fetches the page before the oldest message shown; a second request while one runs returns at once.</summary>
    [RelayCommand]
    private async Task LoadOlderAsync()
    {
        if (!HasMore || IsLoading || Messages.Count == 0)
        {
            return;
        }

        IsLoading = true;
        try
        {
            var page = await _client.GetHistoryAsync(ComputerId, Messages[0].Id, PageSize, _cts.Token);
            InsertAtTop(page.Messages);
            HasMore = page.HasMore;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            ErrorMessage = "Couldn't load older messages.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void InsertAtTop(IReadOnlyList<ChatMessageData> page)
    {
        var index = 0;
        foreach (var message in page.Where(m => _ids.Add(m.Id)))
        {
            Messages.Insert(index++, new ChatBubbleViewModel(message));
        }
    }

    /// <summary>
    /// A message that arrived on the watch. Ignored when it is already shown, which is how the echo of
    /// this operator's own send is dropped: <see cref="SendAsync"/> adds the returned row, and the watch
    /// delivers that same row again.
    /// </summary>
    public bool Apply(ChatMessageData message)
    {
        if (message.ComputerId != ComputerId || !_ids.Add(message.Id))
        {
            return false;
        }

        Messages.Add(new ChatBubbleViewModel(message));
        return true;
    }

    private bool CanSend() =>
        !IsSending && !string.IsNullOrWhiteSpace(Draft) && Draft.Trim().Length <= MaxLength;

    /// <summary>Sends the draft and clears it only once the server accepted it.</summary>
    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task SendAsync()
    {
        IsSending = true;
        try
        {
            Apply(await _client.SendMessageAsync(ComputerId, Draft!.Trim(), _cts.Token));
            Draft = string.Empty;
            ErrorMessage = null;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            ErrorMessage = SessionErrors.IsDenied(ex)
                ? "You don't have permission to send messages."
                : "Message not sent. Check the connection and try again.";
        }
        finally
        {
            IsSending = false;
        }
    }

    /// <summary>Stops this conversation's calls; another conversation was opened or the page was left.</summary>
    public void Close() => _cts.Cancel();
}
