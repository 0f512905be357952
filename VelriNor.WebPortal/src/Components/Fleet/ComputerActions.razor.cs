/*
 * Code-behind for a per-computer actions panel. Ask holds a chosen action until ConfirmAsync
 * builds and sends it, while OpenMessage and SendMessageAsync collect a title and text for a
 * message. Both paths go through RunAsync, which sends the command to the agent by computer id,
 * waits up to fifteen seconds, and shows the outcome as a toast. gRPC failures become an inline
 * error instead. Dispose cancels the shared token so any pending wait ends quietly.
 */
using VelriNor.Console.Services;
using VelriNor.Shared.Contracts.Grpc;
using VelriNor.WebPortal.Auth;
using VelriNor.WebPortal.Services;
using VelriNor.WebPortal.Services.Fleet;
using Grpc.Core;
using Microsoft.AspNetCore.Components;

namespace VelriNor.WebPortal.Components.Fleet;

// The commands we will actually put in someone's path. A reply that comes back is not the same as it
// working, so none of this changes the Computers view.
public partial class ComputerActions : ComponentBase, IDisposable
{
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// One token is shared by every send, so Dispose can stop whichever wait is still outstanding.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    private ComputerAction? _confirm;
    private bool _messageOpen;
    private bool _calling;
    private string _messageTitle = "Message from IT";
    private string _messageText = string.Empty;
    /// <summary>
    /// Holds the label of the command in flight, or null when idle; RunAsync clears it in finally
    /// whatever happens.
    /// </summary>
    private string? _busy;
    private string? _error;

    [Parameter, EditorRequired] public ComputerRow Computer { get; set; } = null!;
    [Inject] private ToastService Toasts { get; set; } = null!;
    [Inject] private PortalUser User { get; set; } = null!;
    [Inject] private IAgentCommandClient Commands { get; set; } = null!;

    private void Ask(ComputerAction action)
    {
        _error = null;
        _confirm = action;
    }

    private void OpenMessage()
    {
        _error = null;
        _messageText = string.Empty;
        _messageOpen = true;
    }

    private void Cancel()
    {
        _confirm = null;
        _messageOpen = false;
    }

    private Task ConfirmAsync()
    {
        if (_confirm is not { } action)
        {
            return Task.CompletedTask;
        }
        // The pending action is cleared before the send, so the confirm dialog closes while the
        // command runs.
        _confirm = null;
        return RunAsync(ComputerCommands.Label(action), ComputerCommands.Build(action));
    }

    private Task SendMessageAsync()
    {
        if (string.IsNullOrWhiteSpace(_messageText))
        {
            return Task.CompletedTask;
        }
        _messageOpen = false;
        // A blank title falls back to the same default the field starts with.
        var title = string.IsNullOrWhiteSpace(_messageTitle) ? "Message from IT" : _messageTitle;
        return RunAsync("Message", ComputerCommands.Message(title, _messageText));
    }

    private async Task RunAsync(string what, AgentCommand command)
    {
        _busy = what;
        try
        {
            var result = await Commands.SendAndWaitAsync(Computer.ComputerId, command, ReplyTimeout, _cts.Token);
            var (text, kind) = ComputerCommands.Outcome(what, result);
            Toasts.Show(text, kind);
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested)
        {
            // Navigated away before the agent replied.
        }
        catch (RpcException rpc)
        {
            // For a message, "Message" becomes "message this computer" in the error description.
            _error = FleetErrors.Describe(rpc, what.ToLowerInvariant() + " this computer");
        }
        finally
        {
            _busy = null;
        }
    }

    public void Dispose()
    {
        // Cancelling before disposing lets RunAsync's filter see IsCancellationRequested and
        // swallow the cancellation.
        _cts.Cancel();
        _cts.Dispose();
    }
}
