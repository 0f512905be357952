using Grpc.Core;
using VelriNor.Shared.Contracts.Grpc;

namespace VelriNor.Console.Services;

/// <summary>Remote command-line sessions on an agent, relayed by the server's terminal service.</summary>
public class TerminalClient : ITerminalClient
{
    private readonly IServerChannelProvider _channelProvider;
    private readonly IRemoteSessionClient _sessionClient;

    public TerminalClient(IServerChannelProvider channelProvider, IRemoteSessionClient sessionClient)
    {
        _channelProvider = channelProvider;
        _sessionClient = sessionClient;
    }

    public Task<string> RequestSessionAsync(string computerId, CancellationToken ct = default)
        => _sessionClient.RequestSessionAsync(computerId, "terminal", ct);

    public ITerminalSession OpenSession(string sessionToken, CancellationToken ct = default)
    {
        var client = new TerminalService.TerminalServiceClient(_channelProvider.GetCallInvoker());
        var call = client.StreamTerminal(new Metadata { { "session-token", sessionToken } }, cancellationToken: ct);
        return new TerminalSession(call, ct);
    }

    private sealed class TerminalSession(AsyncDuplexStreamingCall<TerminalInput, TerminalOutput> call, CancellationToken ct)
        : ITerminalSession
    {
        private readonly SemaphoreSlim _writeLock = new(1, 1);

        public IAsyncEnumerable<TerminalOutputData> Output => ReadOutputAsync();

        private async IAsyncEnumerable<TerminalOutputData> ReadOutputAsync()
        {
            await foreach (var output in call.ResponseStream.ReadAllAsync(ct))
                yield return new TerminalOutputData(output.Text, output.IsError);
        }

        public async Task SendCommandAsync(string commandLine)
        {
            await _writeLock.WaitAsync(ct);
            try
            {
                await call.RequestStream.WriteAsync(new TerminalInput { CommandLine = commandLine }, ct);
            }
            finally
            {
                _writeLock.Release();
            }
        }

        public async ValueTask DisposeAsync()
        {
            await _writeLock.WaitAsync();
            try
            {
                await call.RequestStream.CompleteAsync();
            }
            catch
            {
                // Already closing.
            }
            finally
            {
                _writeLock.Release();
            }

            call.Dispose();
        }
    }
}
