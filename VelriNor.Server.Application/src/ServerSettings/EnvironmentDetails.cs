namespace VelriNor.Server.Application.ServerSettings;

/// <summary>
/// Snapshot of the running host's environment.
/// <list type="bullet">
///   <item>
///     <description><c>RunningAsService</c> is true when the host runs as a Windows Service;</description>
///   </item>
///   <item>
///     <description><c>SettingsFilePath</c> is the settings file location; <c>SettingsFileLoaded</c> is true when that file was actually loaded.</description>
///   </item>
///   <item>
///     <description><c>AgentSetupAvailable</c> / <c>AgentSetupBuiltAt</c> reflect whether the agent setup package is currently present.
/// <c>AgentSetupBuiltAt</c> is null when the file is missing.</description>
///   </item>
///   <item>
///     <description><c>RestartRequired</c> is true when changed settings only take effect after a restart.</description>
///   </item>
///   <item>
///     <description><c>ActivePorts</c> lists the ports the host is listening on.</description>
///   </item>
/// </list>
/// </summary>
public sealed record EnvironmentDetails(
    bool RunningAsService,
    string EnvironmentName,
    string SettingsFilePath,
    bool SettingsFileLoaded,
    bool AgentSetupAvailable,
    DateTimeOffset? AgentSetupBuiltAt,
    bool RestartRequired,
    IReadOnlyList<int> ActivePorts);
