namespace VelriNor.Shared.Licensing;

/// <summary>
/// The feature catalogue: which feature keys each <see cref="LicenseTiers" /> tier unlocks. Each tier's set contains
/// the one below it. Plain strings on the wire; the gRPC license gate and the clients check these keys.
/// </summary>
public static class LicenseFeatures
{
    private const string Monitoring = "monitoring";
    private const string Inventory = "inventory";
    private const string RemoteControl = "remote_control";
    private const string FileTransfer = "file_transfer";
    private const string ChatCalls = "chat_calls";
    private const string Terminal = "terminal";
    private const string Processes = "processes";
    private const string BulkCommands = "bulk_commands";
    private const string Deployments = "deployments";
    private const string PoliciesAlerts = "policies_alerts";
    private const string ServerSettings = "server_settings";
    private const string RolesCustom = "roles_custom";
    private const string WebPortal = "web_portal";

    public static readonly IReadOnlyList<string> Starter =
        [Monitoring, Inventory, RemoteControl, FileTransfer, ChatCalls];

    public static readonly IReadOnlyList<string> Professional =
        [.. Starter, Terminal, Processes, BulkCommands, Deployments, PoliciesAlerts, ServerSettings];

    public static readonly IReadOnlyList<string> Enterprise =
        [.. Professional, RolesCustom, WebPortal];

    /// <summary>
    /// The features a license of <paramref name="type" /> and <paramref name="tier" /> unlocks: the tier's set, plus
    /// any further keys the signed license itself grants in <paramref name="granted" />. Every license type of a tier
    /// carries the same set; an unknown tier unlocks nothing beyond what is granted.
    /// </summary>
    public static IReadOnlyList<string> For(string type, string tier, IReadOnlyList<string>? granted)
    {
        var set = tier switch
        {
            LicenseTiers.Starter => Starter,
            LicenseTiers.Professional => Professional,
            LicenseTiers.Enterprise => Enterprise,
            _ => [],
        };

        return granted is null ? set : Enterprise.Where(f => set.Contains(f) || granted.Contains(f)).ToList();
    }

    /// <summary>Null when every key in <paramref name="features" /> is a known feature, otherwise the reason.</summary>
    public static string? ListProblem(IReadOnlyList<string> features)
    {
        foreach (var feature in features)
        {
            if (!Enterprise.Contains(feature))
            {
                return $"Licence file grants an unknown feature '{feature}'.";
            }
        }

        return null;
    }

    /// <summary>Human label for a feature key; an unknown key is shown as is.</summary>
    public static string Label(string feature) => feature switch
    {
        Monitoring => "Monitoring and dashboard",
        Inventory => "Hardware and software inventory",
        RemoteControl => "Remote control",
        FileTransfer => "File transfer",
        ChatCalls => "Chat and voice calls",
        Terminal => "Remote terminal",
        Processes => "Process management",
        BulkCommands => "Commands to many computers at once",
        Deployments => "Software deployment",
        PoliciesAlerts => "Policies and alerts",
        ServerSettings => "Server settings",
        RolesCustom => "Custom roles",
        WebPortal => "Web portal",
        _ => feature
    };

    /// <summary>The lowest tier whose set holds <paramref name="feature" />; an unknown key gives the highest tier.</summary>
    public static string MinimumTier(string feature) =>
        Starter.Contains(feature) ? LicenseTiers.Starter
        : Professional.Contains(feature) ? LicenseTiers.Professional
        : LicenseTiers.Enterprise;
}
