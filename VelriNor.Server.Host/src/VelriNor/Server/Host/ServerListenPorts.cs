using VelriNor.Server.Application.ServerSettings;

namespace VelriNor.Server.Host;

/// <summary>The ports the server listens on: the server port first, then the web port when it differs.</summary>
public static class ServerListenPorts
{
    public static IReadOnlyList<int> Resolve(IConfiguration configuration)
    {
        var serverPort = configuration.GetValue(ServerConfigKeys.ServerPort, ServerConfigKeys.DefaultServerPort);
        var webPort = configuration.GetValue<int?>(ServerConfigKeys.WebPort);
        return webPort is int web && web != serverPort ? [serverPort, web] : [serverPort];
    }
}
