/*
 * Contract to suggest a local address range and stream scan results for one.
 */
namespace VelriNor.Console.Services;

public interface INetworkScanner
{
    string SuggestLocalRange();
    IAsyncEnumerable<ScanHostResult> ScanAsync(string rangeInput, IProgress<(int, int)> progress, CancellationToken ct);
}
