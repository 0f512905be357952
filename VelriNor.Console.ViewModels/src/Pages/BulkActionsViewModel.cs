using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Grpc.Core;
using VelriNor.Console.Services;
using VelriNor.Shared.Contracts.Grpc;

namespace VelriNor.Console.ViewModels.Pages;

/// <summary>The bulk bar: sends an action or a message to the selected computers and reports how they answered.</summary>
public partial class BulkActionsViewModel : ObservableObject
{
    /// <summary>
    /// Results are polled once a second for at most 15 seconds after the send returns.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(15);

    private readonly IAgentCommandClient _commands;
    private readonly Func<IEnumerable<ComputerRowViewModel>> _computers;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelection))]
    private int _selectedCount;

    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private bool _isBusy;

    /// <param name="computers">The computers the page shows; those with IsSelected are the targets.</param>
    public BulkActionsViewModel(IAgentCommandClient commands, Func<IEnumerable<ComputerRowViewModel>> computers)
    {
        _commands = commands;
        _computers = computers;
    }

    public bool HasSelection => SelectedCount > 0;

    /// <summary>Recounts the selection; the page calls it when a computer's IsSelected or the shown computers change.</summary>
    public void Refresh() => SelectedCount = Selected().Count;

    /// <summary>
    /// Read fresh on every call, so the targets are whatever is ticked at the moment of sending.
    /// </summary>
    private List<ComputerRowViewModel> Selected() => _computers().Where(c => c.IsSelected).ToList();

    [RelayCommand]
    private void ClearSelection()
    {
        foreach (var computer in Selected())
            computer.IsSelected = false;
        Refresh();
    }

    /// <summary>The action as a lower-case verb ("shut down"); the confirmation capitalises it.</summary>
    public static string Describe(BulkAction action) => action switch
    {
        BulkAction.Lock => "lock",
        BulkAction.Restart => "restart",
        BulkAction.ShutDown => "shut down",
        BulkAction.BlockUsb => "block USB",
        BulkAction.AllowUsb => "allow USB",
        _ => throw new ArgumentOutOfRangeException(nameof(action)),
    };

    public Task RunAsync(BulkAction action) => SendAsync(Describe(action), action switch
    {
        BulkAction.Lock => new AgentCommand { PowerAction = new PowerActionCommand { Action = PowerActionType.Lock } },
        BulkAction.Restart => new AgentCommand { PowerAction = new PowerActionCommand { Action = PowerActionType.Restart } },
        BulkAction.ShutDown => new AgentCommand { PowerAction = new PowerActionCommand { Action = PowerActionType.Shutdown } },
        BulkAction.BlockUsb => new AgentCommand { Restriction = new RestrictionCommand { Action = RestrictionActionType.DisableUsb } },
        BulkAction.AllowUsb => new AgentCommand { Restriction = new RestrictionCommand { Action = RestrictionActionType.EnableUsb } },
        _ => throw new ArgumentOutOfRangeException(nameof(action)),
    });

    /// <summary>
    /// Title and text are trimmed before sending.
    /// </summary>
    public Task SendMessageAsync(string title, string text) =>
        SendAsync("message", new AgentCommand { ShowMessage = new CmdShowMessage { Title = title.Trim(), Text = text.Trim() } });

    private async Task SendAsync(string what, AgentCommand command)
    {
        var targets = Selected().Select(c => c.ComputerId).ToList();
        // An empty selection sends nothing, and a second send while one is running is dropped.
        if (targets.Count == 0 || IsBusy)
            return;
        IsBusy = true;
        StatusMessage = $"Sending {what}…";
        try
        {
            var commandIds = await _commands.SendAsync(targets, command);
            // The loop always polls at least once, one second after the send, even if the deadline
            // has already passed.
            var deadline = DateTime.UtcNow + ReplyTimeout;
            IReadOnlyList<AgentCommandResultData> results;
            do
            {
                await Task.Delay(PollInterval);
                results = await _commands.GetResultsAsync(commandIds);
            } while (results.Any(r => !r.IsFinal) && DateTime.UtcNow < deadline);

            // A "succeeded" result counts as done, and every other final result as failed. Targets
            // with no final result count as not answered. For example, 10 targets with 7 final
            // results, 6 of them succeeded, give 6 done, 1 failed and 3 not answered yet.
            var done = results.Count(r => r.Status == "succeeded");
            var failed = results.Count(r => r.IsFinal) - done;
            var waiting = targets.Count - done - failed;
            // Capitalises the first letter only, so "shut down" gives "Shut down sent to 10: …";
            // `what` is never empty here.
            StatusMessage = $"{char.ToUpperInvariant(what[0])}{what[1..]} sent to {targets.Count}: {done} done"
                + (failed > 0 ? $", {failed} failed" : "")
                + (waiting > 0 ? $", {waiting} not answered yet" : "") + ".";
        }
        catch (RpcException ex)
        {
            // A refused permission gets its own wording; any other RPC failure shows the server's
            // detail.
            StatusMessage = ex.StatusCode == StatusCode.PermissionDenied
                ? $"You don't have permission to {what} these computers."
                : $"Couldn't {what}: {ex.Status.Detail}";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
