using System.Text.Json;
using System.Text.Json.Nodes;
using VelriNor.Agent.Core;
using Microsoft.Extensions.Configuration;

namespace VelriNor.Agent.Service;

/// <summary>Upgrades a stored <c>http://</c> server address to <c>https://</c>.
/// Persist the https address to install.json so this upgrade only runs once
/// per installation.</summary>
internal static class ServerAddressUpgrade {
    private const string Key = "Agent:ServerAddress";

    public static void Apply(IConfigurationManager configuration) {
        var stored = configuration[Key];
        if (string.IsNullOrEmpty(stored) || !stored.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) {
            return;
        }
        var upgraded = "https://" + stored["http://".Length..];
        configuration.AddInMemoryCollection(new Dictionary<string, string?> { [Key] = upgraded });
        PersistToInstallJson(upgraded);
    }

    /// <summary>Writes the https address back to install.json through a temporary
    /// file; failures are ignored.</summary>
    private static void PersistToInstallJson(string upgraded) {
        try {
            if (!File.Exists(AgentInstaller.ConfigPath)) {
                return;
            }
            // With no file, or no "Agent" object in it, nothing is persisted and the upgrade runs
            // again on the next start.
            if (JsonNode.Parse(File.ReadAllText(AgentInstaller.ConfigPath)) is not JsonObject root
                || root["Agent"] is not JsonObject agentConfigNode) {
                return;
            }
            agentConfigNode["ServerAddress"] = upgraded;
            var tempPath = AgentInstaller.ConfigPath + ".tmp";
            File.WriteAllText(
                tempPath,
                root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            // The full JSON is written to a separate file before replacing install.json, so a
            // failed write leaves the existing file intact.
            File.Move(tempPath, AgentInstaller.ConfigPath, overwrite: true);
            if (OperatingSystem.IsWindows()) {
                // reapply the restricted access to the rewritten file
                AgentDirectorySecurity.ProtectSecretFile(AgentInstaller.ConfigPath);
            }
        } catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) {
            // config-of-record cleanup is best-effort; the in-memory upgrade already handled this run
        }
    }
}
