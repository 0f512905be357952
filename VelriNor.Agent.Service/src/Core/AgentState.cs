using System.Text.Json;
using Grpc.Core;
using Microsoft.Extensions.Configuration;
using VelriNor.Shared.Contracts.Grpc;

namespace VelriNor.Agent.Core;

/// <summary>
/// What the agent keeps across restarts in state.json beside install.json: the computer id and agent token that
/// enrolment gave (the token wrapped by <see cref="AgentDataProtection"/>) and the server certificate pins the last
/// heartbeat named. Until a heartbeat names pins, the installer's (Agent:ServerPin, comma-separated) are trusted.
/// </summary>
internal sealed class AgentState
{
    private sealed record Stored(string? ComputerId, string? AgentToken, string[]? ServerPins);

    private static string StatePath => Path.Combine(AgentInstaller.ConfigDir, "state.json");
    private volatile string[] _pins;

    public AgentState(IConfiguration configuration)
    {
        var stored = File.Exists(StatePath) ? JsonSerializer.Deserialize<Stored>(File.ReadAllText(StatePath)) : null;
        ComputerId = stored?.ComputerId;
        AgentToken = stored?.AgentToken is { } token && AgentDataProtection.IsEnvelope(token)
            ? AgentDataProtection.TryUnprotect(token)
            : stored?.AgentToken;
        _pins = stored?.ServerPins is { Length: > 0 } kept
            ? kept
            : (configuration["Agent:ServerPin"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    public string? ComputerId { get; private set; }
    public string? AgentToken { get; private set; }
    public bool IsEnrolled => ComputerId is not null && AgentToken is not null;

    /// <summary>The identity the server reads from metadata on the agent's streams and reports.</summary>
    public Metadata Headers => new() { { "computer-id", ComputerId! }, { "agent-token", AgentToken! } };

    /// <summary>The pins the channel accepts the server by, read on every TLS handshake.</summary>
    public IReadOnlyCollection<string> Pins => _pins;

    /// <summary>The policy of the last heartbeat.</summary>
    public AgentPolicy? Policy { get; private set; }

    public void SaveIdentity(string computerId, string agentToken)
    {
        (ComputerId, AgentToken) = (computerId, agentToken);
        Save();
    }

    /// <summary>Takes the heartbeat's policy; its pins replace the trusted ones (an empty list keeps them).</summary>
    public void TakePolicy(AgentPolicy policy)
    {
        Policy = policy;
        if (policy.ServerCertificatePins.Count == 0 || policy.ServerCertificatePins.SequenceEqual(_pins))
            return;
        _pins = [.. policy.ServerCertificatePins];
        Save();
    }

    private void Save()
    {
        Directory.CreateDirectory(AgentInstaller.ConfigDir);
        var temp = StatePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(new Stored(
            ComputerId, AgentToken is null ? null : AgentDataProtection.Protect(AgentToken), _pins)));
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.Move(temp, StatePath, overwrite: true);
        if (OperatingSystem.IsWindows())
            AgentDirectorySecurity.ProtectSecretFile(StatePath);
    }
}
