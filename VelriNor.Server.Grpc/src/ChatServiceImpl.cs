using Google.Protobuf;
using Grpc.Core;

using MediatR;

using VelriNor.Server.Application.Chat;
using VelriNor.Server.Application.Computers;
using VelriNor.Server.Domain;
using VelriNor.Shared.Contracts.Grpc;

using Microsoft.AspNetCore.Authorization;

namespace VelriNor.Server.Grpc;

/// <summary>
/// gRPC endpoints for the per-machine chat window: conversation listing, history, send,
/// read receipts, and the live watch stream. Gated behind
/// <c>computers.remote_control</c>.
/// </summary>
[Authorize]
public partial class ChatServiceImpl(
    IMediator mediator,
    IChatRepository repository,
    IChatNotifier notifier,
    IComputerRepository computers) : ChatService.ChatServiceBase
{
    private readonly IMediator _mediator = mediator;
    private readonly IChatRepository _repository = repository;
    private readonly IChatNotifier _notifier = notifier;
    private readonly IComputerRepository _computers = computers;

    private const int DefaultTake = 50;
    private const int MaxTake = 200;

    /// <summary>Lists the tenant's donor machines with their latest chat message and unread count.</summary>
    public override async Task<ListConversationsResponse> ListConversations(
        ListConversationsRequest request, ServerCallContext context)
    {
        OperatorContext.RequirePermission(context, "computers.remote_control");
        var conversations = await _repository.ListConversationsAsync(
            OperatorContext.TenantId(context), context.CancellationToken);
        var response = new ListConversationsResponse();
        response.Conversations.AddRange(conversations.Select(c => new ChatConversation
        {
            ComputerId = c.ComputerId.ToString(),
            Hostname = c.Hostname,
            Status = c.Status,
            LastMessage = c.LastMessage is null ? null : ToProto(c.LastMessage),
            UnreadCount = c.UnreadCount,
        }));
        return response;
    }

    /// <summary>Returns one page of a conversation, newest first.</summary>
    public override async Task<GetChatHistoryResponse> GetHistory(
        GetChatHistoryRequest request, ServerCallContext context)
    {
        OperatorContext.RequirePermission(context, "computers.remote_control");
        var tenantId = OperatorContext.TenantId(context);
        var computerId = OperatorContext.ParseId(request.ComputerId, "computer_id");
        var before = string.IsNullOrEmpty(request.BeforeId)
            ? (Guid?)null
            : OperatorContext.ParseId(request.BeforeId, "before_id");
        var take = request.Take <= 0 ? DefaultTake : Math.Min(request.Take, MaxTake);

        var page = await _repository.GetHistoryAsync(tenantId, computerId, before, take + 1,
            context.CancellationToken);
        var hasMore = page.Count > take;
        var response = new GetChatHistoryResponse { HasMore = hasMore };
        response.Messages.AddRange((hasMore ? page.Skip(1) : page)
            .Select(m => ToProto(ChatMessageDto.From(m, string.Empty))));
        return response;
    }

    /// <summary>Queues a message for the donor agent as a show-message agent command.</summary>
    public override async Task<ChatItem> SendMessage(
        SendChatMessageRequest request, ServerCallContext context)
    {
        OperatorContext.RequirePermission(context, "computers.remote_control");
        var computerId = OperatorContext.ParseId(request.ComputerId, "computer_id");
        try
        {
            var dto = await _mediator.Send(new SendChatMessageCommand(
                OperatorContext.TenantId(context),
                OperatorContext.UserId(context),
                OperatorContext.DisplayName(context),
                computerId,
                request.Text,
                AgentPayload), context.CancellationToken);
            return ToProto(dto);
        }
        catch (ArgumentException ex)
        {
            throw new RpcException(new Status(StatusCode.InvalidArgument, ex.Message));
        }
        catch (KeyNotFoundException ex)
        {
            throw new RpcException(new Status(StatusCode.NotFound, ex.Message));
        }
    }

    /// <summary>Marks all messages from this computer as read by the caller and notifies watchers.</summary>
    public override async Task<MarkChatReadResponse> MarkRead(
        MarkChatReadRequest request, ServerCallContext context)
    {
        OperatorContext.RequirePermission(context, "computers.remote_control");
        var tenantId = OperatorContext.TenantId(context);
        var computerId = OperatorContext.ParseId(request.ComputerId, "computer_id");
        if (!await _computers.ExistsInTenantAsync(computerId, tenantId, context.CancellationToken))
        {
            throw new RpcException(new Status(StatusCode.NotFound, "Computer not found."));
        }
        var updated = await _repository.MarkReadAsync(tenantId, computerId,
            OperatorContext.UserId(context), context.CancellationToken);
        if (updated > 0)
        {
            _notifier.Publish(new ChatEventDto(tenantId, null, computerId));
        }
        return new MarkChatReadResponse();
    }

    /// <summary>Streams new donor messages and read receipts for the tenant as they happen.</summary>
    public override async Task WatchChat(WatchChatRequest request,
        IServerStreamWriter<ChatEvent> responseStream, ServerCallContext context)
    {
        OperatorContext.RequirePermission(context, "computers.remote_control");
        var tenantId = OperatorContext.TenantId(context);
        await foreach (var evt in _notifier.Subscribe(tenantId, context.CancellationToken))
        {
            var chatEvent = evt.Message is { } message
                ? new ChatEvent { Message = ToProto(message) }
                : new ChatEvent { Read = new ChatRead { ComputerId = evt.ReadComputerId?.ToString() ?? string.Empty } };
            await responseStream.WriteAsync(chatEvent, context.CancellationToken);
        }
    }

    /// <summary>Wraps outgoing chat text in an agent command payload (show-message as a chat line).</summary>
    internal static byte[] AgentPayload(string sender, string text) =>
        new AgentCommand
        {
            ShowMessage = new CmdShowMessage { Title = sender, Text = text, AsChat = true, Sender = sender },
        }.ToByteArray();
}
