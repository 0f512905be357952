using System.Diagnostics;

namespace VelriNor.Shared.Common;

public enum InstallerKind
{
    Unknown,
    Msi,
    InnoSetup,
    Nsis,
    InstallShield,
    WixBurn,
    VelriNorAgent,
}

/// <summary>
/// Sniffs a Windows installer artifact to identify its framework and return the
/// matching silent-install argument set.
/// </summary>
public static class InstallerDetector
{
    // Only the first 8 MB of the file are scanned for installer signatures,
    // which keeps memory bounded for large installers.
    private const int ScanBytes = 8 * 1024 * 1024;

    /// <summary>
    /// Identify an installer artifact. An .msi extension wins first, then the
    /// agent's own setup (by file name or stamped ProductName), then a byte
    /// scan for known installer-framework markers.
    /// </summary>
    public static InstallerKind Detect(string path)
    {
        // This decides on the extension alone, so the file is never opened and need not exist.
        if (Path.GetExtension(path).Equals(".msi", StringComparison.OrdinalIgnoreCase))
            return InstallerKind.Msi;

        // This runs before the byte scan so the agent's own setup is reported as VelriNorAgent
        // even if its bytes also carry a framework marker.
        if (IsVelriNorAgentSetup(path))
            return InstallerKind.VelriNorAgent;

        string text;
        try
        {
            using var stream = File.OpenRead(path);
            // The cast cannot overflow because the value is capped at ScanBytes. An empty file
            // gives a zero-length buffer and ends as Unknown.
            var toRead = (int)Math.Min(ScanBytes, stream.Length);
            var buffer = new byte[toRead];
            // ReadAtLeast fills the buffer or returns at EOF; a single Read(buffer)
            // is allowed to return a short read on network filesystems and lose
            // signature bytes past the truncation point.
            var read = stream.ReadAtLeast(buffer, toRead, throwOnEndOfStream: false);
            // Signatures are ASCII strings; Latin-1 keeps them matchable without
            // running into UTF-8 split-codepoint risk at the truncation boundary.
            text = System.Text.Encoding.Latin1.GetString(buffer, 0, read);
        }
        catch (IOException) { return InstallerKind.Unknown; }
        catch (UnauthorizedAccessException) { return InstallerKind.Unknown; }

        // Order matters because the first match wins. A file carrying several markers, such as
        // Inno Setup bytes that also contain "NSIS", is classified by the earliest check.
        if (text.Contains("Inno Setup", StringComparison.Ordinal))
            return InstallerKind.InnoSetup;
        if (text.Contains("Nullsoft", StringComparison.Ordinal)
            || text.Contains("NSIS", StringComparison.Ordinal))
            return InstallerKind.Nsis;
        // Matching is ordinal and case-sensitive, so a marker written in a different case is not
        // detected.
        if (text.Contains(".wixburn", StringComparison.Ordinal)
            || text.Contains("WixBundle", StringComparison.Ordinal))
            return InstallerKind.WixBurn;
        if (text.Contains("InstallShield", StringComparison.Ordinal))
            return InstallerKind.InstallShield;

        return InstallerKind.Unknown;
    }

    /// <summary>Silent-install argument string for an installer kind, or null
    /// when there is no known silent switch for that framework.</summary>
    public static string? SilentArguments(InstallerKind kind) => kind switch
    {
        InstallerKind.InnoSetup => "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-",
        InstallerKind.Nsis => "/S",
        InstallerKind.WixBurn => "/quiet /norestart",
        InstallerKind.InstallShield => "/s /v\"/qn /norestart\"",
        _ => null,
    };

    public static string DisplayName(InstallerKind kind) => kind switch
    {
        InstallerKind.Msi => "Windows Installer (MSI)",
        InstallerKind.InnoSetup => "Inno Setup",
        InstallerKind.Nsis => "NSIS",
        InstallerKind.WixBurn => "WiX bundle",
        InstallerKind.InstallShield => "InstallShield",
        InstallerKind.VelriNorAgent => "VelriNor Agent setup",
        _ => "Unknown",
    };

    private static bool IsVelriNorAgentSetup(string path)
    {
        var fileName = Path.GetFileName(path);
        if (fileName.Contains("VelriNor-Agent", StringComparison.OrdinalIgnoreCase))
            return true;

        try
        {
            // A missing ProductName stays null through ?.Trim() and fails the comparison, so the
            // method returns false.
            var productName = FileVersionInfo.GetVersionInfo(path).ProductName?.Trim();
            return string.Equals(productName, "VelriNor Agent", StringComparison.OrdinalIgnoreCase);
        }
        catch (FileNotFoundException)
        {
            return false;
        }
    }
}
