using VelriNor.Shared.Contracts.Grpc;
using Grpc.Core;
using static VelriNor.Shared.Contracts.Grpc.ChatService;

namespace VelriNor.Console.Services;

/// <inheritdoc cref="IChatClient"/>
public class ChatClient : IChatClient
{
    private readonly IServerChannelProvider _channelProvider;

    /// <summary>
    /// Initializes a new instance of the <see cref="ChatClient"/> class.
    /// </summary>
    public ChatClient(IServerChannelProvider channelProvider)
    {
        _channelProvider = channelProvider;
    }

    private ChatServiceClient Client() => new(_channelProvider.GetCallInvoker());

    /// <inheritdoc />
    public async Task<IReadOnlyList<ChatConversationData>> ListConversationsAsync(CancellationToken ct = default)
    {
        ChatServiceClient client = Client();
        ListConversationsResponse response = await client.ListConversationsAsync(new ListConversationsRequest(), cancellationToken: ct);

        return [.. response.Conversations.Select(c =>
            new ChatConversationData(c.ComputerId, c.Hostname, c.Status,
                c.LastMessage is null ? null : ToData(c.LastMessage), c.UnreadCount))];
    }

    /// <inheritdoc />
    public async Task<ChatHistoryPage> GetHistoryAsync(string computerId, string? beforeId = null,
        int take = 50, CancellationToken ct = default)
    {
        ChatServiceClient client = Client();
        GetChatHistoryResponse response = await client.GetHistoryAsync(new GetChatHistoryRequest
        {
            ComputerId = computerId,
            BeforeId = beforeId ?? string.Empty,
            Take = take,
        }, cancellationToken: ct);

        return new ChatHistoryPage([.. response.Messages.Select(ToData)], response.HasMore);
    }

    /// <inheritdoc />
    public async Task<ChatMessageData> SendMessageAsync(string computerId, string text, CancellationToken ct = default)
    {
        ChatServiceClient client = Client();
        ChatItem sent = await client.SendMessageAsync(new SendChatMessageRequest
        {
            ComputerId = computerId,
            Text = text,
        }, cancellationToken: ct);
        return ToData(sent);
    }

    /// <inheritdoc />
    public async Task MarkReadAsync(string computerId, CancellationToken ct = default)
    {
        ChatServiceClient client = Client();
        await client.MarkReadAsync(new MarkChatReadRequest { ComputerId = computerId }, cancellationToken: ct);
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<ChatEventData> WatchAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        ChatServiceClient client = Client();

        using Grpc.Core.AsyncServerStreamingCall<ChatEvent> call =
            client.WatchChat(new WatchChatRequest(), cancellationToken: ct);

        await foreach (ChatEvent evt in call.ResponseStream.ReadAllAsync(ct))
        {
            yield return evt.EventCase == ChatEvent.EventOneofCase.Message
                ? new ChatEventData(ToData(evt.Message), null)
                : new ChatEventData(null, evt.Read?.ComputerId);
        }
    }

    private static ChatMessageData ToData(ChatItem m) => new(
        m.Id, m.ComputerId, m.Hostname, m.Direction == "out", m.Sender, m.Text,
        m.Kind == "call", m.CallDurationSeconds,
        DateTimeOffset.FromUnixTimeMilliseconds(m.CreatedAtUnixMs), m.Read);
}
