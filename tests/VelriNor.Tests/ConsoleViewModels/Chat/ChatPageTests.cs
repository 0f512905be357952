using System.Collections.Concurrent;
using VelriNor.Console.Services;
using VelriNor.Console.ViewModels.Chat;
using VelriNor.Console.ViewModels.Sessions;
using VelriNor.Shared.Contracts.Grpc;
using VelriNor.Tests.ConsoleServices;

namespace VelriNor.Tests.ConsoleViewModels.Chat;

/// <summary>The chat page and the shared chat against the console test host, behind the licence gate; the
/// computer's user writes through the agent's own call.</summary>
[Collection(ConsoleServerCollection.Name)]
public class ChatPageTests(ConsoleServerHost server)
{
    private sealed class Windows : ISessionWindows
    {
        public List<string> Opened { get; } = [];
        public void OpenRemoteSession(string computerId, string hostname) => Opened.Add("remote " + hostname);
        public void OpenVoiceCall(string computerId, string peerName) => Opened.Add("call " + peerName);
    }

    /// <summary>Runs a test on one thread that also runs what the watch posts back, as the console's UI thread does.</summary>
    private sealed class OneThread : SynchronizationContext
    {
        private readonly BlockingCollection<(SendOrPostCallback, object?)> _queue = new();

        public override void Post(SendOrPostCallback d, object? state)
        {
            try { _queue.Add((d, state)); }
            catch (InvalidOperationException) { } // posted after the test ended
        }

        public static void Run(Func<Task> test)
        {
            var context = new OneThread();
            SetSynchronizationContext(context);
            try
            {
                var task = test();
                task.ContinueWith(_ => context._queue.CompleteAdding(), TaskScheduler.Default);
                foreach (var (callback, state) in context._queue.GetConsumingEnumerable())
                    callback(state);
                task.GetAwaiter().GetResult();
            }
            finally
            {
                SetSynchronizationContext(null);
            }
        }
    }

    private sealed record Setup(ConsoleServerHost.Operator Console, ChatClient Client, ChatViewModel Chat, Windows Windows,
        string ComputerId, Func<string, Task> UserWrites);

    private async Task<Setup> ComputerAsync(string hostname)
    {
        var console = await server.Connect().SignedInAsync();
        var (id, token) = await Infrastructure.ComputerTests.AddComputerAsync(server.Database, hostname);
        var agent = new AgentRegistryService.AgentRegistryServiceClient(console.Channel.GetCallInvoker());
        var client = new ChatClient(console.Channel);
        var windows = new Windows();
        return new Setup(console, client, new ChatViewModel(client, windows), windows, id.ToString(),
            async text => await agent.SendUserMessageAsync(new UserMessageRequest { ComputerId = id.ToString(), AgentToken = token, Text = text }));
    }

    private static Task Until(Func<bool> condition, Func<Task>? meanwhile = null) => Until(() => Task.FromResult(condition()), meanwhile);

    private static async Task Until(Func<Task<bool>> condition, Func<Task>? meanwhile = null)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            if (meanwhile is not null) await meanwhile();
            await Task.Delay(200);
        }
    }

    [Fact]
    public void Conversations_are_listed_opened_read_and_answered_and_connect_and_call_open_windows() => OneThread.Run(async () =>
    {
        var s = await ComputerAsync("pc-chat-page");
        await s.UserWrites("Is anyone there?");
        var page = new ChatPageViewModel(s.Chat);

        await page.OnNavigatedToAsync(null);
        s.Chat.SearchText = "pc-chat-page";
        var row = Assert.Single(s.Chat.Conversations);
        Assert.Equal((1, "Is anyone there?"), (row.UnreadCount, row.LastMessage));
        Assert.False(s.Chat.CallCommand.CanExecute(null));

        await row.OpenCommand.ExecuteAsync(null);
        var conversation = s.Chat.SelectedConversation!;
        Assert.Equal(["Is anyone there?"], conversation.Messages.Select(m => m.Text));
        Assert.Equal(0, row.UnreadCount);
        Assert.False(conversation.SendCommand.CanExecute(null));
        conversation.Draft = "  Yes, how can I help?  ";
        await conversation.SendCommand.ExecuteAsync(null);
        Assert.Equal((true, "Yes, how can I help?", ""), (conversation.Messages[^1].IsMine, conversation.Messages[^1].Text, conversation.Draft));
        await Until(async () => (await s.Client.ListConversationsAsync()).Single(c => c.ComputerId == s.ComputerId).UnreadCount == 0);

        s.Chat.CallCommand.Execute(null);
        s.Chat.ConnectCommand.Execute(null);
        Assert.Equal(["call pc-chat-page", "remote pc-chat-page"], s.Windows.Opened);
        page.OnNavigatedFrom();
        Assert.False(s.Chat.HasSelection);
        s.Chat.Stop();
    });

    [Fact]
    public void A_live_message_counts_as_unread_and_raises_the_toast_unless_its_conversation_is_open() => OneThread.Run(async () =>
    {
        var s = await ComputerAsync("pc-chat-live");
        var toasts = new List<(string, string, string)>();
        s.Chat.IncomingMessage += (id, title, body) => toasts.Add((id, title, body));

        s.Chat.Start();
        // The watch opens after the first list load; the user writes until the operator hears it.
        await Until(() => toasts.Count > 0, () => s.UserWrites("Hello?"));
        Assert.Equal((s.ComputerId, "pc-chat-live", "Hello?"), toasts[0]);
        Assert.True(s.Chat.UnreadCount >= 1);

        await s.Chat.OpenAsync(s.ComputerId);
        var count = toasts.Count;
        await s.UserWrites("Still there?");
        await Until(() => s.Chat.SelectedConversation!.Messages.Any(m => m.Text == "Still there?"));
        Assert.Equal(count, toasts.Count);
        Assert.Equal(0, s.Chat.Conversations.Single(r => r.ComputerId == s.ComputerId).UnreadCount);
        s.Chat.Stop();
    });

    [Fact]
    public void History_pages_oldest_first_and_older_pages_go_on_top() => OneThread.Run(async () =>
    {
        var s = await ComputerAsync("pc-chat-history");
        for (var i = 0; i < 55; i++)
            await s.Client.SendMessageAsync(s.ComputerId, "m" + i);

        await s.Chat.OpenAsync(s.ComputerId);
        var conversation = s.Chat.SelectedConversation!;
        Assert.True(conversation.HasMore);
        Assert.Equal(Enumerable.Range(5, 50).Select(i => "m" + i), conversation.Messages.Select(m => m.Text));

        await conversation.LoadOlderCommand.ExecuteAsync(null);
        Assert.False(conversation.HasMore);
        Assert.Equal(Enumerable.Range(0, 55).Select(i => "m" + i), conversation.Messages.Select(m => m.Text));
    });
}
