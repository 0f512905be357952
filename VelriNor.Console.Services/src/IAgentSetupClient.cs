/*
 * Contract for writing the agent setup download into a caller-supplied stream, with optional
 * progress.
 */
namespace VelriNor.Console.Services;

public interface IAgentSetupClient
{
    Task DownloadSetupAsync(Stream destination, IProgress<double>? progress = null, CancellationToken ct = default);
}
