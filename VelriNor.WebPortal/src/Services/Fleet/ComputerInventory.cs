namespace VelriNor.WebPortal.Services.Fleet
{
    /// <summary>One disk row in the inspector's Inventory panel — the same three-column layout
    /// the Console keeps: a drive with a capacity shows its
    /// used percentage; a volume with none shows an em-dash there instead.</summary>
    public sealed record InventoryDisk(string Name, string Size, string Free, double UsedPct);

    /// <summary>One installed-software row of the inspector's Inventory panel.</summary>
    public sealed record InventorySoftware(string Name, string Version, string Publisher, string Installed);
}
