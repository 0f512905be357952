using Microsoft.Extensions.Hosting;

namespace VelriNor.Agent.Service;

internal static class Program
{
    public static Task Main(string[] args) => AgentHost.CreateBuilder(args).Build().RunAsync();
}
