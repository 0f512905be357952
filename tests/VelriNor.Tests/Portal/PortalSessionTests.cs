using Microsoft.Extensions.Options;
using VelriNor.Console.Services;
using VelriNor.Console.ViewModels.Chat;
using VelriNor.Console.ViewModels.Sessions;
using VelriNor.Shared.Common;
using VelriNor.WebPortal;
using VelriNor.WebPortal.Auth;
using VelriNor.WebPortal.Services;

namespace VelriNor.Tests.Portal;

/// <summary>Portal state that outlives a page: browser sessions, the chat inbox and its watch, uploads, file paths.</summary>
public class PortalSessionTests
{
    /// <summary>
    /// Only GetUtcNow is overridden; the tests move time by setting Now.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = DateTimeOffset.UtcNow;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    private static AuthTokens Tokens(string access) => new(access, "refresh-" + access, DateTimeOffset.UtcNow.AddMinutes(15), "Ann");

    [Fact]
    public void Web_session_ends_when_idle_past_its_lifetime_or_removed()
    {
        var clock = new Clock();
        var store = new WebSessionStore(Options.Create(new WebPortalOptions { SessionLifetime = TimeSpan.FromHours(1) }), clock);
        var idle = store.Create(Tokens("a"));
        var removed = store.Create(Tokens("b"));

        // At 50 minutes the Get renews the one-hour idle window, so at 100 minutes the session has
        // been idle only 50 minutes and is still there.
        clock.Now += TimeSpan.FromMinutes(50);
        Assert.Same(idle, store.Get(idle.Id)); // use keeps it alive
        clock.Now += TimeSpan.FromMinutes(50);
        Assert.NotNull(store.Get(idle.Id));

        var ended = false;
        // Remove raises Changed, clears the tokens and keeps a later Update from bringing them
        // back.
        removed.Changed += () => ended = true;
        store.Remove(removed.Id);
        Assert.True(ended);
        Assert.Null(removed.Tokens);
        removed.Update(Tokens("late refresh"));
        Assert.Null(removed.Tokens);

        // Two idle hours exceed the one-hour lifetime, and the other session was removed, so none
        // remain.
        clock.Now += TimeSpan.FromHours(2);
        Assert.Null(store.Get(idle.Id));
        Assert.Equal(0, store.Count);
    }

    private static ChatMessageData Message(string computer, string id, bool outgoing = false) =>
        new(id, computer, "PC-" + computer, outgoing, "Ann", "hi", false, 0, DateTimeOffset.UtcNow, false);

    private sealed class FakeChat : IChatClient
    {
        public readonly List<string> MarkedRead = [];
        public int Watches;
        public Func<int, CancellationToken, IAsyncEnumerable<ChatEventData>> Watch = (_, _) => AsyncEnumerable.Empty<ChatEventData>();

        /// <summary>
        /// Conversation "1" starts with 2 unread and "2" with none, giving TotalUnread 2.
        /// </summary>
        public Task<IReadOnlyList<ChatConversationData>> ListConversationsAsync(CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<ChatConversationData>>([new("1", "PC-1", "online", null, 2), new("2", "PC-2", "offline", null, 0)]);
        public Task<ChatHistoryPage> GetHistoryAsync(string computerId, string? beforeId = null, int take = 50, CancellationToken ct = default) =>
            throw new NotSupportedException();
        public Task<ChatMessageData> SendMessageAsync(string computerId, string text, CancellationToken ct = default) =>
            throw new NotSupportedException();
        public Task MarkReadAsync(string computerId, CancellationToken ct = default)
        {
            MarkedRead.Add(computerId);
            return Task.CompletedTask;
        }
        /// <summary>
        /// The pre-increment passes a 1-based attempt number to Watch.
        /// </summary>
        public IAsyncEnumerable<ChatEventData> WatchAsync(CancellationToken ct = default) => Watch(++Watches, ct);
    }

    [Fact]
    public async Task Inbox_counts_unread_except_in_the_open_conversation()
    {
        var chat = new FakeChat();
        using var inbox = new ChatInbox(chat);
        await inbox.RefreshAsync();
        Assert.Equal(2, inbox.TotalUnread);

        // With "2" open, its incoming message is marked read instead of counted; "1" goes from 2
        // to 3, and the outgoing one to "3" adds no unread.
        inbox.ViewingComputerId = "2";
        inbox.HandleEvent(new ChatEventData(Message("1", "m1"), null));
        inbox.HandleEvent(new ChatEventData(Message("2", "m2"), null));
        inbox.HandleEvent(new ChatEventData(Message("3", "m3", outgoing: true), null));
        Assert.Equal((3, 0, 0), (inbox.Find("1")!.UnreadCount, inbox.Find("2")!.UnreadCount, inbox.Find("3")!.UnreadCount));
        Assert.Equal(["2"], chat.MarkedRead);
        Assert.Equal("1", inbox.List()[0].ComputerId);

        // An event with no message and a computer id means read elsewhere; the 3 unread on "1"
        // drop to 0.
        inbox.HandleEvent(new ChatEventData(null, "1")); // read on another view
        Assert.Equal(0, inbox.TotalUnread);
    }

    [Fact]
    public async Task Chat_watch_reopens_a_dropped_stream_and_refreshes_after()
    {
        var chat = new FakeChat();
        // The timeout ends the test if the watch never stops.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var events = new List<string>();
        var refreshes = 0;
        chat.Watch = (attempt, ct) => Stream(attempt, ct);

        // Attempt 1 yields m1 and then drops; attempt 2 yields m2, cancels and waits, so exactly
        // two watches and one refresh after the reopen are expected.
        async IAsyncEnumerable<ChatEventData> Stream(int attempt, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
        {
            yield return new ChatEventData(Message("1", "m" + attempt), null);
            if (attempt == 1)
                throw new IOException("dropped");
            cts.Cancel();
            await Task.Delay(Timeout.Infinite, ct);
        }

        await ChatWatch.RunAsync(chat, e => events.Add(e.Message!.Id), () => { refreshes++; return Task.CompletedTask; }, cts.Token);

        Assert.Equal(["m1", "m2"], events);
        Assert.Equal((2, 1), (chat.Watches, refreshes));
    }

    [Fact]
    public async Task Installer_upload_refuses_wrong_files_and_leaves_nothing_behind()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var wrongType = await Assert.ThrowsAsync<InvalidDataException>(() =>
                InstallerUpload.ReceiveAsync(new MemoryStream([1]), "setup.zip", 1, null, default, root));
            Assert.Equal("Choose an .exe or .msi installer.", wrongType.Message);

            // The stream is longer than the declared size of 5, and nothing may remain under root
            // afterwards.
            await Assert.ThrowsAsync<InvalidDataException>(() =>
                InstallerUpload.ReceiveAsync(new MemoryStream(new byte[10]), "setup.exe", 5, null, default, root));
            Assert.Empty(Directory.GetFileSystemEntries(root));

            // Directory parts are stripped from the name, the 10 bytes match the declared size,
            // and the content marks it as an Inno Setup installer.
            using var upload = await InstallerUpload.ReceiveAsync(new MemoryStream("Inno Setup"u8.ToArray()), "C:\\x\\..\\my setup.exe", 10, null, default, root);
            Assert.Equal(("my setup.exe", 10L, InstallerKind.InnoSetup), (upload.FileName, upload.SizeBytes, upload.Kind));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    /// <summary>
    /// A drive root's parent is the empty path, and a trailing slash is ignored.
    /// </summary>
    [Theory]
    [InlineData("C:\\Users\\ann", "C:\\Users")]
    [InlineData("C:\\Users", "C:\\")]
    [InlineData("C:\\", "")]
    [InlineData("/home/ann/", "/home")]
    [InlineData("/home", "/")]
    [InlineData("", "")]
    public void Remote_folder_parent(string path, string parent) => Assert.Equal(parent, RemoteFiles.Parent(path));

    /// <summary>
    /// Combining the empty path with a drive name gives that drive's root.
    /// </summary>
    [Theory]
    [InlineData("", "C:", "C:\\")]
    [InlineData("C:\\", "Users", "C:\\Users")]
    [InlineData("C:\\Users", "ann", "C:\\Users\\ann")]
    [InlineData("/home", "ann", "/home/ann")]
    public void Remote_path_combine(string directory, string name, string path) => Assert.Equal(path, RemoteFiles.Combine(directory, name));

    /// <summary>
    /// 1536 bytes is 1.5 × 1024, so units are binary; whole values show no decimals.
    /// </summary>
    [Theory]
    [InlineData(512, "512 B")]
    [InlineData(1536, "1.5 KB")]
    [InlineData(512L * 1024 * 1024, "512 MB")]
    public void Remote_file_size(long bytes, string text) => Assert.Equal(text, RemoteFiles.Size(bytes));

    [Fact]
    public void Web_backup_keeps_theme_and_policies_and_drops_desktop_settings()
    {
        var rules = new[] { new AlertRuleData("r1", "cpu_pct", 90, ">", true) };
        var json = WebSettingsBackup.Export("1.0", "light", rules, DateTimeOffset.UtcNow);

        var file = WebSettingsBackup.Parse(json, out var error, out var ignored);
        Assert.NotNull(file);
        Assert.False(ignored);
        // The export holds no desktop settings, so ignored is false; against theme "dark" and no
        // rules, the plan adds the one rule and changes the theme.
        var preview = WebSettingsBackup.Preview(file!, "dark", [], ignored);
        Assert.Single(preview.Plan.RulesToAdd);
        Assert.NotNull(preview.Plan.NewTheme);

        Assert.Null(WebSettingsBackup.Parse("{ nope", out error, out _));
        Assert.False(string.IsNullOrEmpty(error));
    }
}
