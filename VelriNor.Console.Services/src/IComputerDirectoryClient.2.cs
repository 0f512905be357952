namespace VelriNor.Console.Services;

public interface IComputerDirectoryClient
{
    Task<IReadOnlyList<ComputerRow>> ListComputersAsync(CancellationToken ct = default);
    IAsyncEnumerable<ComputerRow> WatchEventsAsync(CancellationToken ct = default);
    Task<ComputerDetailData> GetComputerDetailAsync(string computerId, CancellationToken ct = default);
}
