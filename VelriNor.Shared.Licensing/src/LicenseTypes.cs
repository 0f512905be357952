namespace VelriNor.Shared.Licensing;

/// <summary>The valid values of <see cref="LicenseDocument.Type" />. Plain strings on the wire.</summary>
public static class LicenseTypes
{
    /// <summary><see cref="LicenseDocument.ExpiresAt" /> is when it lapses.</summary>
    public const string Subscription = "subscription";

    /// <summary>Never expires; carries no <see cref="LicenseDocument.ExpiresAt" />.</summary>
    public const string Perpetual = "perpetual";

    /// <summary><see cref="LicenseDocument.ExpiresAt" /> is required.</summary>
    public const string Trial = "trial";

    /// <summary>
    /// Validate checks membership here, so a new type must be added to All or documents carrying it
    /// are refused.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Subscription, Perpetual, Trial];

    /// <summary>Human label for a type.</summary>
    public static string Label(string type) => type switch
    {
        Subscription => "Subscription",
        Perpetual => "Perpetual",
        Trial => "Trial",
        _ => "Unknown"
    };
}

/// <summary>The valid values of <see cref="LicenseDocument.Tier" />. Plain strings on the wire.</summary>
public static class LicenseTiers
{
    public const string Starter = "starter";
    public const string Professional = "professional";
    public const string Enterprise = "enterprise";

    /// <summary>
    /// Same rule for tiers; matching is case-sensitive, so the label "Starter" is not a valid wire
    /// value.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Starter, Professional, Enterprise];

    /// <summary>
    /// Any unrecognised value labels as "Unknown" instead of throwing.
    /// </summary>
    public static string Label(string tier) => tier switch
    {
        Starter => "Starter",
        Professional => "Professional",
        Enterprise => "Enterprise",
        _ => "Unknown"
    };
}
