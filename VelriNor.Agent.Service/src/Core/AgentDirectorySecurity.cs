using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace VelriNor.Agent.Core;

[SupportedOSPlatform("windows")]
internal static class AgentDirectorySecurity
{
    /// <summary>Leaves the file readable by SYSTEM and Administrators only (inherited rules removed).</summary>
    public static void ProtectSecretFile(string path)
    {
        var security = new FileSecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl, AccessControlType.Allow));
        new FileInfo(path).SetAccessControl(security);
    }
}
