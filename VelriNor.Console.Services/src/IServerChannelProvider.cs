using Grpc.Core;

namespace VelriNor.Console.Services;

/// <summary>The one connection to the configured server that every client rides.</summary>
public interface IServerChannelProvider
{
    /// <summary>The shared channel's invoker; cheap to call, a new client stub is built on it per call.</summary>
    CallInvoker GetCallInvoker();

    /// <summary>A new HTTP client for the server's plain HTTP endpoints, with the same certificate trust.
    /// Its base address is the server; the caller disposes it.</summary>
    HttpClient CreateHttpClient();

    /// <summary>The pin of the last server certificate refused because it is not trusted yet, or null;
    /// taking it clears it.</summary>
    string? TakeUnpinnedServerPin();
}
