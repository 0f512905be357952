using System;
using System.Collections.Generic;
using System.Net.Http;
using Grpc.Net.Client;
using VelriNor.Shared.Security;

namespace VelriNor.Agent.Grpc;

public class AgentChannelFactory : IAgentChannelFactory
{
    private readonly Lazy<GrpcChannel> _channel;

    public AgentChannelFactory(string serverAddress, Func<IReadOnlyCollection<string>> pins)
    {
        // The address is only checked on the first GetChannel call. Lazy caches a thrown
        // exception, so a bad address then fails every later call too.
        _channel = new Lazy<GrpcChannel>(() =>
            GrpcChannel.ForAddress(serverAddress, new GrpcChannelOptions
            {
                HttpHandler = ServerCertificatePin.CreateHandler(pins, null)
            }));
    }

    /// <summary>
    /// Returns the shared gRPC channel, creating it on first call.
    /// Thread-safe via Lazy. Callers must NOT dispose the returned channel.
    /// </summary>
    public GrpcChannel GetChannel() => _channel.Value;
}
