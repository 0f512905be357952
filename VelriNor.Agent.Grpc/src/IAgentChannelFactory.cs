namespace VelriNor.Agent.Grpc;

/// <summary>
/// Every call returns the same instance, so all callers share its connections and settings.
/// </summary>
public interface IAgentChannelFactory
{
    /// <summary>
    /// Returns the shared gRPC channel for the Agent's remote server connection.
    /// The channel is created lazily on first call and reused for all subsequent calls.
    /// Callers must not dispose the returned channel.
    /// </summary>
    global::Grpc.Net.Client.GrpcChannel GetChannel();
}
