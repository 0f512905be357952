// Stand-in, not the product's code: the managed computer's desktop. The session helper that the agent's EmbeddedHelperExtractor
// extracts (VelriNor.Agent.SessionHost.exe: message box, lock, the user's chat window, screen and input) is not in the
// tree and is not rebuilt; the agent calls this plain stand-in where the helper would be. It shows messages and chat
// lines on the agent's standard output, notes a lock there (and, off Windows, a restart or shutdown instead of running
// it), and reads the user's chat replies, one a line, from its standard input.
namespace VelriNor.Agent.SessionHost;

public sealed partial class SessionDesktop(TextWriter output, TextReader input)
{
    /// <summary>A message box: shown until the user closes it (here: written out at once).</summary>
    public void ShowMessage(string title, string text) => Show($"[message] {title}: {text}");

    /// <summary>A line in the user's chat window, from the operator named.</summary>
    public void ShowChat(string sender, string text) => Show($"[chat] {sender}: {text} (type a line to reply)");

    /// <summary>Locks the workstation (here: notes it).</summary>
    public void Lock() => Show("[lock] the desktop is locked");

    /// <summary>Notes a restart or shutdown that is not run on this system.</summary>
    public void NotePower(string action) => Show($"[power] {action} asked for; noted, not run on this system");

    /// <summary>The user's next chat reply, or null once the input ends.</summary>
    public Task<string?> ReadReplyAsync(CancellationToken ct) => Task.Run(input.ReadLine, ct).WaitAsync(ct);

    private void Show(string line)
    {
        lock (output)
            output.WriteLine(line);
    }
}
