using VelriNor.Console.Services;

namespace VelriNor.Console.ViewModels.Chat;

/// <summary>
/// Keeps the operator's chat watch open: forwards each pushed event, reopens the stream with a
/// growing pause when it drops, and refreshes after each reopen so nothing missed while it was
/// down stays missing.
/// </summary>
public static class ChatWatch
{
    private static readonly TimeSpan FirstDelay = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(30);

    /// <summary>Runs until <paramref name="ct"/> is cancelled.</summary>
    public static async Task RunAsync(
        IChatClient client,
        Action<ChatEventData> onEvent,
        Func<Task> onReconnected,
        CancellationToken ct)
    {
        var delay = FirstDelay;
        var reconnecting = false;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (reconnecting)
                {
                    await onReconnected();
                }

                await foreach (var chatEvent in client.WatchAsync(ct))
                {
                    delay = FirstDelay;
                    onEvent(chatEvent);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception)
            {
                // Dropped: reopened below.
            }

            reconnecting = true;
            try
            {
                await Task.Delay(delay, ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            delay = delay * 2 > MaxDelay ? MaxDelay : delay * 2;
        }
    }
}
