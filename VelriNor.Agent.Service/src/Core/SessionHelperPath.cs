namespace VelriNor.Agent.Core;

/// <summary>The full path of the session helper (VelriNor.Agent.SessionHost.exe) that runs in the user's session.</summary>
internal sealed record SessionHelperPath(string Path);
