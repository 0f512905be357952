namespace VelriNor.Console.Services;

/// <summary>gRPC client for the Computers area.</summary>
public interface IComputerDirectoryClient
{
    /// <summary>Initial snapshot of the known computers.</summary>
    Task<IReadOnlyList<ComputerRow>> ListComputersAsync(CancellationToken ct = default);

    /// <summary>Live stream of computer changes; ends (throws) when the connection drops.</summary>
    IAsyncEnumerable<ComputerRow> WatchEventsAsync(CancellationToken ct = default);

    /// <summary>Detail data for one computer.</summary>
    Task<ComputerDetailData> GetComputerDetailAsync(string computerId, CancellationToken ct = default);
}
