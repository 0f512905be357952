using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VelriNor.Server.Infrastructure.ServerSettings;

/// <summary>What a bounded run of an external process produced.</summary>
public sealed record ProcessResult(int ExitCode, string Output, bool TimedOut);

/// <summary>
/// Running pg_dump/pg_restore for the admin console: async (the request thread is never parked
/// on a long restore), output tailed rather than held whole, and killed after a timeout or when
/// the caller's token flips — a hung pg_restore must not pin a server thread forever.
/// </summary>
public static class ProcessRunner
{
    const int MaxOutputChars = 4000;    // the tail worth showing in the admin console

    public static async Task<ProcessResult> RunAsync(ProcessStartInfo startInfo, TimeSpan timeout,
        CancellationToken ct = default)
    {
        // Redirecting stdout/stderr requires UseShellExecute to be false.
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;

        var output = new StringBuilder();
        // Called from both the stdout and stderr callbacks, which can run concurrently, hence the
        // lock.
        void Collect(string? line)
        {
            // Null data signals the end of that stream.
            if (line == null) return;
            lock (output)
            {
                output.AppendLine(line);
                // Trimming happens only past twice the cap, back down to the cap, so the removal
                // cost is paid rarely. For example, 8001 chars become the last 4000.
                if (output.Length > MaxOutputChars * 2)
                    output.Remove(0, output.Length - MaxOutputChars);
            }
        }

        using var process = new Process { StartInfo = startInfo };
        process.OutputDataReceived += (_, e) => Collect(e.Data);
        process.ErrorDataReceived += (_, e) => Collect(e.Data);
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // Linked so that either the caller's token or the timeout ends the wait.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout);
        try
        {
            await process.WaitForExitAsync(timeoutCts.Token);
        }
        catch (OperationCanceledException)
        {
            // Kills child processes too. It throws InvalidOperationException if the process exited
            // in between.
            try { process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { /* already gone */ }
            // Caller cancellation propagates. Only the timeout is reported as a result, with exit
            // code -1.
            if (ct.IsCancellationRequested)
                throw;
            return new ProcessResult(-1, Tail(output), TimedOut: true);
        }

        return new ProcessResult(process.ExitCode, Tail(output), false);
    }

    static string Tail(StringBuilder output)
    {
        lock (output)
        {
            var text = output.ToString().Trim();
            return text.Length <= MaxOutputChars ? text : text[^MaxOutputChars..];
        }
    }
}
