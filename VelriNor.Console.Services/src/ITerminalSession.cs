/*
 * Async-disposable terminal session: output arrives as a stream, command lines go in.
 */
namespace VelriNor.Console.Services;

public interface ITerminalSession : IAsyncDisposable
{
    IAsyncEnumerable<TerminalOutputData> Output { get; }
    Task SendCommandAsync(string commandLine);
}
