using System.Formats.Tar;
using System.IO.Compression;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace VelriNor.Server.Infrastructure.Computers;

/// <summary>Server settings for the managed-update endpoints.</summary>
public class AgentUpdateOptions
{
    /// <summary>
    /// Configuration section name for these settings; BuildsDirectory keeps the default below when
    /// no value is configured.
    /// </summary>
    public const string SectionName = "AgentUpdate";

    /// <summary>
    /// Directory of agent builds. Defaults to a per-machine folder under the common application
    /// data directory.
    /// </summary>
    public string BuildsDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "VelriNor", "Server", "AgentBuilds");
}
