using System.Text;
using VelriNor.Shared.Common;

namespace VelriNor.Tests.Common;

public class InstallerDetectorTests
{
    /// <summary>
    /// An .msi name decides regardless of content, and the agent setup is recognised by its file
    /// name.
    /// </summary>
    [Theory]
    [InlineData("setup.msi", "anything", InstallerKind.Msi)]
    [InlineData("VelriNor-Agent-Setup.exe", "Inno Setup", InstallerKind.VelriNorAgent)]
    [InlineData("tool.exe", "MZ...Inno Setup Setup Data", InstallerKind.InnoSetup)]
    [InlineData("tool.exe", "MZ...Nullsoft Install System", InstallerKind.Nsis)]
    [InlineData("tool.exe", "MZ...WixBundleManifest", InstallerKind.WixBurn)]
    [InlineData("tool.exe", "MZ...InstallShield", InstallerKind.InstallShield)]
    [InlineData("tool.exe", "MZ...plain program", InstallerKind.Unknown)]
    public void Detects_installer_kind(string fileName, string content, InstallerKind expected)
    {
        // Each case gets its own directory, removed even when the assertion fails.
        var dir = Directory.CreateTempSubdirectory("velrinor-installer-");
        try
        {
            var path = Path.Combine(dir.FullName, fileName);
            // A marker after a megabyte of padding is still inside the scanned prefix.
            File.WriteAllBytes(path, [.. new byte[1 << 20], .. Encoding.Latin1.GetBytes(content)]);

            Assert.Equal(expected, InstallerDetector.Detect(path));
        }
        finally
        {
            dir.Delete(recursive: true);
        }
    }

    /// <summary>
    /// Unknown has no silent arguments, so the result is null rather than an empty string.
    /// </summary>
    [Theory]
    [InlineData(InstallerKind.InnoSetup, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-")]
    [InlineData(InstallerKind.Nsis, "/S")]
    [InlineData(InstallerKind.WixBurn, "/quiet /norestart")]
    [InlineData(InstallerKind.Unknown, null)]
    public void Silent_arguments_follow_the_kind(InstallerKind kind, string? expected)
    {
        Assert.Equal(expected, InstallerDetector.SilentArguments(kind));
    }
}
