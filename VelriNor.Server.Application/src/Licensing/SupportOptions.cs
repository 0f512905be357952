namespace VelriNor.Server.Application.Licensing;

/// <summary>
/// Support contact configuration. Bound from appsettings.json `Support`.
/// Keeping the address in config (rather than hardcoded) lets a self-hosted
/// customer point at their own support desk.
/// </summary>
public sealed class SupportOptions
{
    /// <summary>
    /// Must match the configuration section key; otherwise the default address below applies.
    /// </summary>
    public const string SectionName = "Support";

    /// <summary>Support inbox. Default vendor desk.</summary>
    public string Email { get; set; } = "support@vendor.example";

}
