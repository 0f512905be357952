namespace VelriNor.Server.Application.Deployments;

/// <summary>Rules for the packages uploaded into a tenant's catalog.</summary>
public static class DeploymentPackageRules
{
    // Characters Windows refuses in a file name; the agents that store the package run on Windows.
    private static readonly char[] InvalidChars = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];

    /// <summary>
    /// The uploader's file name reduced to its last path segment, without control characters or
    /// characters a Windows file name can't hold, and without trailing dots or spaces. Throws
    /// <see cref="ArgumentException"/> when nothing usable is left.
    /// </summary>
    public static string SanitizeFileName(string fileName)
    {
        var name = fileName ?? string.Empty;
        name = name[(name.LastIndexOfAny(['/', '\\']) + 1)..];
        var clean = new string(name.Where(c => !char.IsControl(c) && Array.IndexOf(InvalidChars, c) < 0).ToArray())
            .Trim().TrimEnd('.', ' ');
        if (clean.Length == 0)
            throw new ArgumentException("The installer needs a file name.");
        return clean;
    }
}
