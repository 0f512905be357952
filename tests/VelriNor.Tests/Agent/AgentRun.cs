using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using VelriNor.Agent.Core;
using VelriNor.Agent.Service;
using VelriNor.Agent.SessionHost;
using VelriNor.Tests.ConsoleServices;
using VelriNor.Tests.Infrastructure;

namespace VelriNor.Tests.Agent;

/// <summary>
/// The agent's start (AgentHost) with its folder in a temporary directory and its log kept, against the console
/// test host. AgentInstaller.ConfigDir is one folder for the whole process, so the agent test classes share one
/// collection (<see cref="AgentStartTests.Collection"/>).
/// </summary>
internal sealed class AgentRun(ConsoleServerHost server) : IDisposable
{
    private readonly List<string> _log = [];

    public string Dir { get; } = Directory.CreateTempSubdirectory("velrinor-agent-").FullName;

    /// <summary>A computer stored as enrolment stores it, its identity kept in the agent's folder; returns its id.</summary>
    public async Task<string> AddComputerAsync(string hostname)
    {
        var (id, token) = await ComputerTests.AddComputerAsync(server.Database, hostname);
        AgentInstaller.ConfigDir = Dir;
        new AgentState(new ConfigurationBuilder().Build()).SaveIdentity(id.ToString(), token);
        return id.ToString();
    }

    /// <summary>Starts the agent from an install.json naming the address, pins and token (the test host's by default),
    /// with the given desktop, or one that shows nothing and reads no reply.</summary>
    public IHost Start(string? address = null, string? pins = null, string enrollmentToken = "not-used", SessionDesktop? desktop = null)
    {
        AgentInstaller.ConfigDir = Dir;
        File.WriteAllText(AgentInstaller.ConfigPath, JsonSerializer.Serialize(new
        {
            Agent = new { ServerAddress = address ?? server.Address, ServerPin = pins ?? server.Pin, EnrollmentToken = enrollmentToken },
        }));
        var builder = AgentHost.CreateBuilder([]);
        builder.Services.AddSingleton(desktop ?? new SessionDesktop(TextWriter.Null, TextReader.Null));
        builder.Logging.ClearProviders().AddProvider(new LogList(_log));
        var host = builder.Build();
        host.Start();
        return host;
    }

    public bool Logged(string text)
    {
        lock (_log)
            return _log.Any(l => l.Contains(text, StringComparison.Ordinal));
    }

    public int CountLogged(string line)
    {
        lock (_log)
            return _log.Count(l => l == line);
    }

    /// <summary>Waits for the condition (running <paramref name="meanwhile"/> between tries); fails with the agent's log.</summary>
    public async Task UntilAsync(Func<Task<bool>> condition, int seconds = 30, Func<Task>? meanwhile = null)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !await condition() && DateTime.UtcNow < end; await Task.Delay(250))
            if (meanwhile is not null)
                await meanwhile();
        var met = await condition();
        lock (_log)
            Assert.True(met, string.Join("\n", _log));
    }

    public Task UntilAsync(Func<bool> condition, int seconds = 30, Func<Task>? meanwhile = null)
        => UntilAsync(() => Task.FromResult(condition()), seconds, meanwhile);

    public Task UntilLoggedAsync(string text) => UntilAsync(() => Logged(text));

    public void Dispose() => Directory.Delete(Dir, recursive: true);

    private sealed class LogList(List<string> lines) : ILoggerProvider, ILogger
    {
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            lock (lines)
                lines.Add(formatter(state, exception));
        }
        public void Dispose() { }
    }
}
