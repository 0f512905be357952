using VelriNor.Shared;

namespace VelriNor.Agent.Core;

/// <summary>Where the agent keeps its install.json (the config of record the installer writes) and its state.</summary>
internal static class AgentInstaller
{
    /// <summary>%ProgramData%\VelriNor\Agent on Windows; elsewhere a writable folder, /var/lib/velrinor/agent, as the
    /// server's appsettings gives its own folders there. Tests point it at a folder of their own.</summary>
    public static string ConfigDir { get; set; } = OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), DataFolder.Name, "Agent")
        : "/var/lib/velrinor/agent";

    public static string ConfigPath => Path.Combine(ConfigDir, "install.json");
}
