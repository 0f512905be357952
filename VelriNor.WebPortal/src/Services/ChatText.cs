using System.Globalization;
using VelriNor.Console.Services;
using Invariant = System.Globalization.CultureInfo;

namespace VelriNor.WebPortal.Services;

/// Text shared by the inbox and the conversation view: times, previews and the
/// labels given to a call's outcome.
public static class ChatText
{
    /// Locale-independent: relative within a day, a date after that.
    public static string Time(DateTimeOffset at, DateTimeOffset now) =>
        now - at < TimeSpan.FromDays(1)
            ? Format.Ago(at, now)
            : at.UtcDateTime.ToString("MMM d", Invariant.InvariantCulture);

    /// A call with no duration is shown as missed.
    public static string CallLabel(ChatMessageData m) =>
        m.CallDurationSeconds > 0
            ? $"Call · {m.CallDurationSeconds / 60}:{m.CallDurationSeconds % 60:00}"
            : "Missed call";

    /// <summary>
    /// Call entries show their call label whichever way they went; only outgoing text gets the
    /// "You: " prefix.
    /// </summary>
    public static string Preview(ChatMessageData? m) =>
        m is null ? "No messages yet" : m.IsCall ? CallLabel(m) : m.IsOutgoing ? "You: " + m.Text : m.Text;

    /// <summary>
    /// Caps the badge text: 99 shows "99", 100 shows "99+".
    /// </summary>
    public static string Badge(int unread) =>
        unread > 99 ? "99+" : unread.ToString(Invariant.InvariantCulture);
}
