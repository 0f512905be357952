/*
 * Shows one computer's chat thread with a composer for replies. OnInitializedAsync builds a
 * ChatThread bound to ComputerId and the panel's cancellation token, registers with the shared
 * ChatInbox and loads history. BuildRenderTree then draws from the thread's error, loading flag
 * and message list. Inbox messages are applied on the renderer's context, while SendAsync hands
 * the draft to the thread. Dispose undoes the inbox registration and cancels the thread's token.
 */
using VelriNor.Console.Services;
using VelriNor.WebPortal.Components.Shared;
using VelriNor.WebPortal.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace VelriNor.WebPortal.Components.Remote;

public class ChatPanel : ComponentBase, IDisposable
{
    private const string WarningIcon = "M12 9v4m-1.637-9.409L2.257 17.125a1.914 1.914 0 0 0 1.636 2.871h16.214a1.914 1.914 0 0 0 1.636-2.87L13.637 3.59a1.914 1.914 0 0 0-3.274 0M12 16h.01";
    private const string PhoneIcon = "M5 4h4l2 5l-2.5 1.5a11 11 0 0 0 5 5l1.5 -2.5l5 2v4a2 2 0 0 1 -2 2a16 16 0 0 1 -15 -15a2 2 0 0 1 2 -2";
    private const string SendIcon = "M10 14l11-11m-11 11l3.5 7c.3.6 1.2.6 1.4-.1l4.6-16.4c.2-.7-.5-1.4-1.2-1.2L2 8.1c-.7.2-.7 1.1-.1 1.4z";

    /// <summary>
    /// Cancelled in Dispose; its token is handed to the ChatThread, so work the thread started with
    /// it can stop once the panel is gone.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Assigned as the first step of OnInitializedAsync, before any await, so the first render,
    /// which can run while LoadAsync is still pending, already finds a thread.
    /// </summary>
    private ChatThread _thread = null!;
    private string _draft = string.Empty;

    [Inject] private IChatClient ChatClient { get; set; } = null!;
    [Inject] private ChatInbox Inbox { get; set; } = null!;
    [Parameter, EditorRequired] public string ComputerId { get; set; } = string.Empty;
    [Parameter] public string Hostname { get; set; } = string.Empty;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "remote-chat");

        if (_thread.Error != null)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "alert alert-danger");
            builder.AddAttribute(4, "role", "alert");
            builder.OpenComponent<Icon>(5);
            builder.AddComponentParameter(6, "Path", WarningIcon);
            builder.CloseComponent();
            builder.OpenElement(7, "span");
            builder.AddContent(8, _thread.Error);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "chat-messages remote-chat-messages");
        builder.AddAttribute(11, "role", "log");
        builder.AddAttribute(12, "aria-live", "polite");
        builder.AddAttribute(13, "aria-label", "Messages with " + Hostname);

        // Captured once so every time label in a single render is computed against the same
        // instant.
        var now = DateTimeOffset.UtcNow;
        // Until loading finishes, a skeleton stands in for the list; the empty-state text appears
        // only once loading has produced zero messages.
        if (!_thread.IsLoaded)
        {
            builder.AddMarkupContent(14, "<div class=\"skeleton skeleton-rows\" aria-label=\"Loading messages\"></div>");
        }
        else if (_thread.Messages.Count == 0)
        {
            builder.AddMarkupContent(15, "<p class=\"chat-empty muted\">No messages yet.</p>");
        }

        // Walks from the last index down to zero, so the element at the end of Messages is drawn
        // first in the log.
        for (var i = _thread.Messages.Count - 1; i >= 0; i--)
        {
            var message = _thread.Messages[i];
            if (message.IsCall)
            {
                builder.OpenElement(16, "div");
                builder.AddAttribute(17, "class", "chat-system");
                // Keying by Id lets the diff match existing rows to the same message when entries
                // are added, instead of pairing them by position.
                builder.SetKey(message.Id);
                builder.OpenElement(18, "span");
                builder.AddAttribute(19, "class", "chat-system-pill");
                builder.OpenComponent<Icon>(20);
                builder.AddComponentParameter(21, "Path", PhoneIcon);
                builder.CloseComponent();
                builder.AddContent(22, " ");
                builder.AddContent(23, ChatText.CallLabel(message));
                builder.AddMarkupContent(24, " · ");
                builder.AddContent(25, ChatText.Time(message.CreatedAt, now));
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(26, "div");
                builder.AddAttribute(27, "class", "chat-msg " + (message.IsOutgoing ? "is-mine" : "is-theirs"));
                builder.SetKey(message.Id);
                builder.OpenElement(28, "div");
                builder.AddAttribute(29, "class", "chat-bubble");
                builder.AddContent(30, message.Text);
                builder.CloseElement();
                builder.AddMarkupContent(31, "\n                    ");
                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "class", "chat-caption");
                builder.AddContent(34, message.Sender);
                builder.AddMarkupContent(35, " · ");
                builder.AddContent(36, ChatText.Time(message.CreatedAt, now));
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.AddMarkupContent(37, "\n    ");

        builder.OpenElement(38, "form");
        builder.AddAttribute(39, "class", "chat-composer");
        builder.AddAttribute(40, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SendAsync));

        builder.OpenElement(41, "input");
        builder.AddAttribute(42, "class", "input");
        builder.AddAttribute(43, "type", "text");
        builder.AddAttribute(44, "placeholder", "Message " + Hostname);
        builder.AddAttribute(45, "aria-label", "Message");
        builder.AddAttribute(46, "maxlength", ChatThread.MaxLength);
        builder.AddAttribute(47, "autocomplete", "off");
        builder.AddAttribute(48, "value", BindConverter.FormatValue(_draft));
        // Updates _draft on every keystroke rather than on change, so the send button's enabled
        // state follows the text as it is typed.
        builder.AddAttribute(49, "oninput", EventCallback.Factory.CreateBinder(this, value => _draft = value, _draft));
        // Tells the renderer that this event already changes the value attribute, so diffing does
        // not push a stale value back into the browser's input.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(50, "\n        ");

        builder.OpenElement(51, "button");
        builder.AddAttribute(52, "type", "submit");
        builder.AddAttribute(53, "class", "btn btn-primary btn-icon");
        builder.AddAttribute(54, "aria-label", "Send");
        // Disabled when the draft fails ChatThread.CanSend or a send is under way; the panel's own
        // SendAsync does not repeat these checks.
        builder.AddAttribute(55, "disabled", !ChatThread.CanSend(_draft) || _thread.IsSending);
        builder.OpenComponent<Icon>(56);
        builder.AddComponentParameter(57, "Path", SendIcon);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        _thread = new ChatThread(ChatClient, ComputerId, _cts.Token);
        // The handler is attached before the inbox is started and before history loads, so
        // messages raised from then on reach this panel.
        Inbox.MessageReceived += OnMessageReceived;
        Inbox.Start();
        Inbox.ViewingComputerId = ComputerId;
        // Not awaited, so loading the history is not held up while the read state is being
        // updated.
        _ = Inbox.MarkReadAsync(ComputerId);
        await _thread.LoadAsync();
    }

    private async Task SendAsync()
    {
        // The draft is cleared only when the thread reports success, so a rejected or failed send
        // leaves the typed text in place.
        if (await _thread.SendAsync(_draft))
        {
            _draft = string.Empty;
        }
    }

    private void OnMessageReceived(ChatMessageData message)
        => _ = InvokeAsync(() => { if (_thread.Apply(message)) { StateHasChanged(); } });

    public void Dispose()
    {
        Inbox.MessageReceived -= OnMessageReceived;
        // Leaves the value alone if another panel has since set it to a different computer.
        if (Inbox.ViewingComputerId == ComputerId) Inbox.ViewingComputerId = null;
        _cts.Cancel();
    }
}
