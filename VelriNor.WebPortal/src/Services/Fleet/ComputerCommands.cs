using VelriNor.Console.Services;
using VelriNor.Shared.Contracts.Grpc;

namespace VelriNor.WebPortal.Services.Fleet
{
    /// <summary>
    /// The web portal's per-computer operations: the agent command each one sends, its label
    /// and confirmation, and how its outcome reads.
    /// </summary>
    public static class ComputerCommands
    {
        public const string RequiredPermission = "computers.remote_control";

        public static AgentCommand Build(ComputerAction action) => action switch
        {
            ComputerAction.Lock => new AgentCommand { PowerAction = new PowerActionCommand { Action = PowerActionType.Lock } },
            ComputerAction.Restart => new AgentCommand { PowerAction = new PowerActionCommand { Action = PowerActionType.Restart } },
            ComputerAction.ShutDown => new AgentCommand { PowerAction = new PowerActionCommand { Action = PowerActionType.Shutdown } },
            ComputerAction.BlockUsb => new AgentCommand { Restriction = new RestrictionCommand { Action = RestrictionActionType.DisableUsb } },
            ComputerAction.AllowUsb => new AgentCommand { Restriction = new RestrictionCommand { Action = RestrictionActionType.EnableUsb } },
            _ => throw new ArgumentOutOfRangeException(nameof(action)),
        };

        /// <summary>A one-way message into the user's session: no outcome, nothing to
        /// poll.</summary>
        public static AgentCommand Message(string title, string text) => new()
        {
            ShowMessage = new CmdShowMessage { Title = title.Trim(), Text = text.Trim() },
        };

        public static string Label(ComputerAction action) => action switch
        {
            ComputerAction.Lock => "Lock",
            ComputerAction.Restart => "Restart",
            ComputerAction.ShutDown => "Shut down",
            ComputerAction.BlockUsb => "Block USB storage",
            ComputerAction.AllowUsb => "Allow USB storage",
            _ => action.ToString(),
        };

        public static bool IsDestructive(ComputerAction action) => action is
            ComputerAction.Restart or ComputerAction.ShutDown;

        public static string Confirmation(ComputerAction action, string hostname) => action switch
        {
            ComputerAction.Lock => "Lock " + hostname + "? The signed-in user will have to sign in again.",
            ComputerAction.Restart => "Restart " + hostname + "? Unsaved work on it will be lost.",
            ComputerAction.ShutDown => "Shut down " + hostname + "? It will stay offline until someone powers it on.",
            ComputerAction.BlockUsb => "Block USB storage on " + hostname + "? Connected drives stop working.",
            ComputerAction.AllowUsb => "Allow USB storage on " + hostname + " again?",
            _ => hostname,
        };

        /// <summary>
        /// How the completion poll's outcome reads as a toast — the same three outcomes the
        /// Console's status bar reports: done, the agent refused,
        /// or <c>expired</c>, the Server's signal that the computer was never contacted.
        /// <paramref name="result"/> is null when the poll timed out with the command still
        /// pending: sent, not confirmed — and never "done".
        /// </summary>
        public static (string Message, ToastKind Kind) Outcome(string what, AgentCommandResultData? result)
        {
            if (result is null)
            {
                return (what + ": sent. The computer hasn't answered yet — it runs the command when it next connects.",
                        ToastKind.Info);
            }

            return result.Status switch
            {
                "succeeded" => (what + ": done.", ToastKind.Success),
                "expired" => (what + ": the computer didn't pick the command up in time.", ToastKind.Warning),
                "failed" => (what + " failed" + (string.IsNullOrWhiteSpace(result.Message) ? "." : ": " + result.Message),
                             ToastKind.Danger),
                _ => (what + ": sent.", ToastKind.Info),
            };
        }
    }

    /// <summary>How a refused or failed Server call reads as a caption: a permission denial
    /// names the action that was refused, and a missing computer means it was removed while
    /// the page was open.</summary>
    public static class FleetErrors
    {
        public static string Describe(Grpc.Core.RpcException ex, string what) => ex.StatusCode switch
        {
            Grpc.Core.StatusCode.PermissionDenied => "You don't have permission to " + what + ".",
            Grpc.Core.StatusCode.NotFound => "That computer no longer exists.",
            Grpc.Core.StatusCode.Unavailable
                or Grpc.Core.StatusCode.DeadlineExceeded => "The Server is not responding. Try again in a moment.",
            _ => "Couldn't " + what + " (" + ex.Status.Detail + ").",
        };
    }

    /// <summary>
    /// The newest screen capture as a browser-ready image: newer frames replace older ones
    /// until the next take, so a superseded frame is never shown. Thread-safe on both sides.
    /// </summary>
    public sealed class LatestFrame
    {
        private byte[]? _pending;

        /// <summary>Takes the frame for posting and clears the slot; null when nothing arrived
        /// since the last take.</summary>
        public string? TakeDataUri()
        {
            byte[]? jpeg = Interlocked.Exchange(ref _pending, null);
            return jpeg is { Length: > 0 }
                ? "data:image/jpeg;base64," + Convert.ToBase64String(jpeg)
                : null;
        }

        public void Offer(byte[] jpeg) => Interlocked.Exchange(ref _pending, jpeg);
    }
}
