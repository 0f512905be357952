/*
 * Lists installed programs by reading uninstall entries from the native and WOW6432Node uninstall
 * paths under HKLM. Each qualifying subkey becomes a SoftwareItem. Collect opens each root path
 * and passes every subkey to ReadEntry, which filters and parses it. Collect then merges the
 * results by display name and returns them sorted by name.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace VelriNor.Agent.Inventory;

public record SoftwareItem(
    string Name,
    string? Version,
    string? Publisher,
    DateOnly? InstalledAt);

[SupportedOSPlatform("windows")]
public interface ISoftwareInventoryCollector
{
    IReadOnlyList<SoftwareItem> Collect();
}

[SupportedOSPlatform("windows")]
public class SoftwareInventoryCollector : ISoftwareInventoryCollector
{
    private static readonly string[] UninstallKeyPaths =
    [
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
    ];

    public IReadOnlyList<SoftwareItem> Collect()
    {
        // Key on Name so entries present in both 32-bit and 64-bit hives are deduplicated
        var map = new Dictionary<string, SoftwareItem>(StringComparer.OrdinalIgnoreCase);

        foreach (var path in UninstallKeyPaths)
        {
            using var root = Registry.LocalMachine.OpenSubKey(path);
            // A path that does not exist is skipped rather than aborting the scan.
            if (root is null) continue;

            foreach (var subKeyName in root.GetSubKeyNames())
            {
                using var entry = root.OpenSubKey(subKeyName);
                var item = ReadEntry(entry);
                // Later paths overwrite earlier ones. For a name found under both paths, the
                // WOW6432Node entry wins.
                if (item is not null)
                    map[item.Name] = item;
            }
        }

        // Sorting uses the default string comparer, not the case-insensitive ordinal comparer the
        // dictionary uses for matching.
        return map.Values
            .OrderBy(i => i.Name)
            .ToList();
    }

    private static SoftwareItem? ReadEntry(RegistryKey? key)
    {
        // Returns null for a null key, a missing or blank DisplayName, or SystemComponent equal to
        // 1.
        if (key is null) return null;

        // Skip entries without a human-readable name
        if (key.GetValue("DisplayName") is not string name || string.IsNullOrWhiteSpace(name))
            return null;

        // Skip entries flagged as system components
        if (key.GetValue("SystemComponent") is int sc && sc == 1)
            return null;

        // A value stored as a non-string type becomes null through the as cast.
        var version   = key.GetValue("DisplayVersion") as string;
        var publisher = key.GetValue("Publisher")      as string;

        var dateRaw = key.GetValue("InstallDate") as string;
        DateOnly? installedAt = null;
        // Only an exact eight-digit year-month-day string parses. Any other form leaves
        // InstalledAt null instead of throwing.
        if (!string.IsNullOrWhiteSpace(dateRaw) &&
            DateOnly.TryParseExact(dateRaw, "yyyyMMdd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var d))
            installedAt = d;

        return new SoftwareItem(name, version, publisher, installedAt);
    }
}
