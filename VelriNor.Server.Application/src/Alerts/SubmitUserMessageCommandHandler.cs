using VelriNor.Server.Application.Auditing;
using VelriNor.Server.Application.Chat;
using VelriNor.Server.Application.Computers;
using VelriNor.Server.Domain;
using MediatR;

namespace VelriNor.Server.Application.Alerts;

// The authenticated user can send free-text messages to the agent on a computer.
// The agent authenticates with its token (same model as the "messages" fetch) and MUST NOT be
// trusted to identify the computer the text belongs to — that comes from the claimed computer
// after the token validates. The message surfaces in the Command Center (the alert's
// severity = "message") and lands in the chat history so the off-host agent can pull it from
// its GET /chat poll.
public record SubmitUserMessageCommand(Guid ComputerId, string AgentToken, string Text)
    : IRequest<bool>;

/// <summary>
/// Returns false for an unknown computer or a token mismatch. Returns true once the chat row, the
/// alert and the audit entry have been added.
/// </summary>
public class SubmitUserMessageCommandHandler : IRequestHandler<SubmitUserMessageCommand, bool> {
    /// The severity tag that distinguishes an operator→agent message from a real alert in the
    /// Command Center UI. AlertDto already surfaces severity verbatim.
    public const string Severity = "message";

    /// The sender_label for a chat row submitted by the user. The agent's chat column renders
    /// this as the chat-bubble speaker; using a fixed value (rather than the user's display
    /// name) keeps the agent UI's colouring logic simple — "if sender is 'User' then align
    /// right" — without scanning the user profile on every render.
    public const string UserSender = "User";

    /// Bounds the length of the message text copied into the alert.
    private const int MaxTextLength = 2000;

    private readonly IComputerRepository computers;
    private readonly IAlertRepository alerts;
    private readonly IChatRepository chat;
    private readonly IChatNotifier chatNotifier;
    private readonly IAuditLogger auditLogger;

    public SubmitUserMessageCommandHandler(
	IComputerRepository computers, IAlertRepository alerts,
	IChatRepository chat, IChatNotifier chatNotifier,
	IAuditLogger auditLogger) {
	this.computers = computers;
	this.alerts = alerts;
	this.chat = chat;
	this.chatNotifier = chatNotifier;
	this.auditLogger = auditLogger;
    }

    public async Task<bool> Handle(SubmitUserMessageCommand request, CancellationToken ct) {
	// An unknown computer gives the same plain false as a bad token.
	Computer? computer = await this.computers.FindByIdAsync(request.ComputerId, ct);
	if(computer is null) {
	    return false;
	}

	// Don't leak "no such token" vs "wrong computer" — both are a plain false.
	if(!ValidateAgentTokenQueryHandler.TokenMatches(computer, request.AgentToken)) {
	    return false;
	}

	// Text must not be null, since Trim would throw. Text that is empty after trimming is still
	// stored.
	string trimmed = request.Text.Trim();

	// The chat copy is capped at 4000 characters and the alert copy at MaxTextLength. A
	// 3000-character message keeps all 3000 characters in chat and the first 2000 in the alert.
	string chatText = trimmed.Length > ChatMessage.MaxTextLength ? trimmed[..ChatMessage.MaxTextLength] : trimmed;
	var message = new ChatMessage() {
	    TenantId = computer.TenantId,
	    ComputerId = computer.Id,
	    Direction = "in",   // user → server → agent
	    SenderName = UserSender,
	    Text = chatText
	};
	await this.chat.AddAsync(message, ct);

	// Fan out to client watchers of this computer over SignalR — the agent itself
	// polls GET /chat rather than holding a connection.
	this.chatNotifier.Publish(
	    new ChatEventDto(computer.TenantId, ChatMessageDto.From(message, computer.Hostname), ReadComputerId: null));

	// The Command Center still surfaces user→agent sends — operators want a record of what
	// they said, and the Command Center's read model is keyed off the alerts list.
	string text = trimmed.Length > MaxTextLength ? trimmed[..MaxTextLength] : trimmed;
	// The hostname prefix is added after truncation, so the alert message can be 2000 characters
	// plus the hostname length plus 2.
	var alert = new Alert() {
	    ComputerId = computer.Id,
	    Severity = Severity,
	    Message = $"{computer.Hostname}: {text}"
	};
	await this.alerts.AddAlertAsync(alert, ct);

	// Length records the chat copy, up to 4000, not the shorter alert text.
	await this.auditLogger.LogAsync(
	    computer.TenantId, null, "chat.user_message", "computer", computer.Id,
	    new { AlertId = alert.Id, ChatId = message.Id, Length = chatText.Length }, ct);
	return true;
    }
}
