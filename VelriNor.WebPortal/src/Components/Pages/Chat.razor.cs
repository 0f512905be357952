using VelriNor.Console.Services;
using VelriNor.WebPortal.Auth;
using VelriNor.WebPortal.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace VelriNor.WebPortal.Components.Pages;

/// <summary>
/// The chat page: the conversation roster beside the open thread with one computer. Switching to another
/// computer closes the old thread and starts clean.
/// </summary>
[RequirePermission("computers.remote_control")]
[Route("/chat")]
[Route("/chat/{ComputerId}")]
public partial class Chat : ComponentBase, IDisposable
{
    [Inject] IChatClient ChatClient { get; set; } = null!;
    [Inject] ChatInbox Inbox { get; set; } = null!;

    /// <summary>The open thread's computer id — blank when no thread is open.</summary>
    [Parameter] public string? ComputerId { get; set; }

    ChatThread? _thread;
    CancellationTokenSource? _threadCts;
    (string Id, string Host)? _call;
    string _search = string.Empty;
    string _draft = string.Empty;

    protected override void OnInitialized()
    {
        Inbox.Changed += OnInboxChanged;
        Inbox.MessageReceived += OnMessageReceived;
    }

    protected override async Task OnParametersSetAsync()
    {
        if (!RendererInfo.IsInteractive)
        {
            return;
        }

        Inbox.Start();

        // Parameters set again for the same computer keep the open thread.
        if (ComputerId == _thread?.ComputerId)
        {
            return;
        }

        CloseThread();
        if (ComputerId is null)
        {
            return;
        }

        _threadCts = new CancellationTokenSource();
        var thread = new ChatThread(ChatClient, ComputerId, _threadCts.Token);
        _thread = thread;

        Inbox.ViewingComputerId = ComputerId;
        _ = Inbox.MarkReadAsync(ComputerId);
        await thread.LoadAsync();
    }

    /// <summary>Fetches the next batch of older history and prepends it.</summary>
    async Task LoadOlderAsync()
    {
        if (_thread is { } thread)
        {
            await thread.LoadOlderAsync();
        }
    }

    /// <summary>Sends the draft and clears it only once the server accepted.</summary>
    async Task SendAsync()
    {
        if (_thread is not { } thread || !await thread.SendAsync(_draft))
        {
            return;
        }

        _draft = string.Empty;
    }

    void OnInboxChanged() => InvokeAsync(StateHasChanged);

    void OnMessageReceived(ChatMessageData message) => InvokeAsync(() =>
    {
        if (_thread?.Apply(message) == true)
        {
            StateHasChanged();
        }
    });

    void CloseThread()
    {
        _threadCts?.Cancel();
        _threadCts = null;
        _thread = null;
        _draft = string.Empty;
        Inbox.ViewingComputerId = null;
    }

    public void Dispose()
    {
        Inbox.Changed -= OnInboxChanged;
        Inbox.MessageReceived -= OnMessageReceived;
        CloseThread();
    }
}
