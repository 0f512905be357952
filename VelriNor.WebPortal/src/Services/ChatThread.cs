using VelriNor.Console.Services;
using VelriNor.Console.ViewModels.Chat;
using Grpc.Core;

namespace VelriNor.WebPortal.Services;

/// One open operator conversation.
public sealed class ChatThread(IChatClient client, string computerId, CancellationToken ct)
{
    public const int PageSize = 50;

    public const int MaxLength = 4000;

    /// <summary>
    /// Ids of every message shown, from history pages, the stream and own sends, so each message
    /// appears once; messages are kept oldest first.
    /// </summary>
    private readonly HashSet<string> _ids = [];
    private readonly List<ChatMessageData> _messages = [];

    public string ComputerId { get; } = computerId;
    public IReadOnlyList<ChatMessageData> Messages => _messages;

    public bool HasMore { get; private set; }
    public bool IsLoading { get; private set; }
    public bool IsLoaded { get; private set; }
    public bool IsSending { get; private set; }

    /// A user-facing reason the last load or send failed; null otherwise.
    public string? Error { get; private set; }

    /// <summary>
    /// Only PermissionDenied counts; every other failure gets the generic message.
    /// </summary>
    internal static bool IsDenied(Exception ex) =>
        ex is RpcException { StatusCode: StatusCode.PermissionDenied };

    /// Whether the composer's text is worth sending.
    public static bool CanSend(string? text) =>
        !string.IsNullOrWhiteSpace(text) && text.Trim().Length <= MaxLength;

    public async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            var page = await client.GetHistoryAsync(ComputerId, null, PageSize, ct);
            // The Where records ids as it runs, so messages already shown are dropped; the page
            // goes in front of anything the stream added meanwhile.
            _messages.InsertRange(0, page.Messages.Where(m => _ids.Add(m.Id)));
            HasMore = page.HasMore;
            Error = null;
        }
        catch (OperationCanceledException)
        {
            // The finally block still marks the thread as loaded after cancellation.
            return;
        }
        catch (Exception ex)
        {
            Error = IsDenied(ex)
                ? "You don't have permission to read this conversation."
                : "Couldn't load the chat history.";
        }
        finally
        {
            IsLoading = false;
            IsLoaded = true;
        }
    }

    /// Fetches the page before the oldest message shown. A second request
    /// while one is in flight returns at once.
    public async Task LoadOlderAsync()
    {
        // At least one message is needed, because the cursor is the oldest message's id.
        if (!HasMore || IsLoading || _messages.Count == 0)
        {
            return;
        }

        IsLoading = true;
        try
        {
            // The cursor is the oldest message currently shown.
            var page = await client.GetHistoryAsync(ComputerId, _messages[0].Id, PageSize, ct);
            _messages.InsertRange(0, page.Messages.Where(m => _ids.Add(m.Id)));
            HasMore = page.HasMore;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // HasMore is left unchanged, so a retry asks for the same cursor again.
            Error = "Couldn't load older messages.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// A message that arrived on the stream. Ignored when it is already shown,
    /// which is how the echo of this operator's own send is dropped: `SendAsync`
    /// applies the returned row, and the stream delivers that same row again.
    public bool Apply(ChatMessageData message)
    {
        // Messages for another computer and messages already shown are rejected; false tells the
        // caller nothing was added.
        if (message.ComputerId != ComputerId || !_ids.Add(message.Id))
        {
            return false;
        }

        _messages.Add(message);
        return true;
    }

    public async Task<bool> SendAsync(string? text)
    {
        // IsSending blocks a second submit while one is still in flight.
        if (IsSending || !CanSend(text))
        {
            return false;
        }

        IsSending = true;
        try
        {
            // The trimmed text is sent, which is the same length CanSend checked against
            // MaxLength.
            Apply(await client.SendMessageAsync(ComputerId, text!.Trim(), ct));
            Error = null;
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex)
        {
            Error = IsDenied(ex)
                ? "You don't have permission to send messages."
                : "Message not sent. Check the connection and try again.";
            return false;
        }
        finally
        {
            IsSending = false;
        }
    }
}
