namespace VelriNor.Server.Application.ServerSettings;

/// <summary>
/// Builds a single-file self-extracting agent setup for the current server's address, pinned
/// keys and enrollment token.
/// </summary>
public interface IAgentSetupBuilder
{
    /// <summary>
    /// Whether the bundled client binaries are actually available in this server.
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>When the current cached artifact was finished, or null if none has been built yet.</summary>
    DateTimeOffset? LastBuiltAt { get; }

    /// <summary>
    /// Builds from the given address, pins and token; LastBuiltAt dates the cached result, and
    /// IsAvailable says whether building can work at all.
    /// </summary>
    Task<OperationStep> BuildAsync(string serverAddress, IReadOnlyList<string> pins, string enrollmentToken, CancellationToken ct = default);
}
