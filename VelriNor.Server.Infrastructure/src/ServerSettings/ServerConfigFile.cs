using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using VelriNor.Server.Application.ServerSettings;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Microsoft.Win32;

namespace VelriNor.Server.Infrastructure.ServerSettings;

/// <summary>
/// The settings file the admin console edits: values are read from the file first, then from the
/// running configuration, and for the agent address from the installer's registry key. Updates
/// go to the file and mirror the installer-owned values back to the registry.
/// </summary>
public sealed class ServerConfigFile : IServerConfigFile
{
    const string InstallerKey = @"Software\VelriNor\Server";

    /// <summary>
    /// Maps settings keys to the installer's registry value names. Only these keys are mirrored on
    /// update.
    /// </summary>
    static readonly Dictionary<string, string> InstallerValues = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Server:Port"] = "Port",
        ["Server:WebPort"] = "WebPort",
        ["Server:AgentHost"] = "Address",
    };

    readonly IConfiguration _configuration;
    readonly IOptions<ServerSettingsOptions> _options;

    public ServerConfigFile(IConfiguration configuration, IOptions<ServerSettingsOptions> options)
    {
        _configuration = configuration;
        _options = options;
    }

    public string FilePath => _options.Value.SettingsFilePath;

    public bool IsLoadedByRunningServer => _options.Value.SettingsFileLoaded;

    public string? Get(string key)
    {
        // The file is re-read on each call, so a saved value shows even if the running server
        // hasn't loaded it.
        var fromFile = File.Exists(FilePath)
            ? JsonSettingsFile.GetValue(JsonSettingsFile.Read(FilePath), key)
            : null;
        if (fromFile != null)
            return fromFile;
        var fromConfiguration = _configuration[key];
        if (fromConfiguration != null)
            return fromConfiguration;
        // The registry is consulted only for the agent host and only when neither file nor
        // configuration has it.
        return key == "Server:AgentHost" ? ReadInstallerValue("Address") : null;
    }

    public void Update(IReadOnlyDictionary<string, object?> values)
    {
        // The file is written first. Registry failures below are swallowed, so the file stays the
        // record of the update.
        JsonSettingsFile.Update(FilePath, values);
        foreach (var (key, value) in values)
        {
            // Null values aren't mirrored, leaving any existing registry value untouched.
            if (value != null && InstallerValues.TryGetValue(key, out var name))
                WriteInstallerValue(name, Convert.ToString(value, CultureInfo.InvariantCulture));
        }
    }

    static string? ReadInstallerValue(string name)
    {
        // Outside Windows there is no registry fallback and Get returns null.
        if (!OperatingSystem.IsWindows())
            return null;
        try
        {
            // A missing key gives null. A non-string registry value also gives null through the
            // "as string" cast.
            using var key = Registry.LocalMachine.OpenSubKey(InstallerKey);
            return key?.GetValue(name) as string;
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    static void WriteInstallerValue(string name, string? value)
    {
        if (!OperatingSystem.IsWindows())
            return;
        try
        {
            // The key isn't created when absent, so nothing is written on a machine without the
            // installer key.
            using var key = Registry.LocalMachine.OpenSubKey(InstallerKey, writable: true);
            // Stored as a string whatever the setting's type, e.g. port 8080 becomes "8080".
            key?.SetValue(name, value!, RegistryValueKind.String);
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException)
        {
        }
    }
}

/// <summary>
/// Options of the server settings section. Fixed for the process's lifetime, like every
/// IOptions value, so relocating the settings file takes a restart.
/// </summary>
public sealed class ServerSettingsOptions
{
    public const string SectionName = "ServerSettings";
    public const string ServiceName = "VelriNorServer";

    /// <summary>The settings file the admin console edits — production settings next to the dll
    /// by default.</summary>
    public string SettingsFilePath { get; set; } =
        Path.Combine(AppContext.BaseDirectory, "appsettings.Production.json");

    /// <summary>Whether this process actually loaded the settings file.</summary>
    public bool SettingsFileLoaded { get; set; }

    public string AgentKitDirectory { get; set; } = Path.GetFullPath(Path.Combine(
        AppContext.BaseDirectory, "..", "AgentKit"));
    /// <summary>
    /// Null skips the configured candidate in Locate.
    /// </summary>
    public string? PostgresBinDirectory { get; set; }
    public string BackupsDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "VelriNor", "Backups");
}
