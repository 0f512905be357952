using VelriNor.Shared.Common;

namespace VelriNor.WebPortal.Services;

/// <summary>An installer the Client uploaded in the portal.</summary>
/// <remarks>
///   Parked in a per-upload directory under the system temp folder until the portal disposes it.
/// </remarks>
public sealed class InstallerUpload : IDisposable
{
    /// <summary>The 2 GB installer ceiling.</summary>
    public const long MaxBytes = 2L * 1024 * 1024 * 1024;

    internal const int ChunkSize = 256 * 1024;

    private InstallerUpload(string directory, string filePath, long sizeBytes, InstallerKind kind)
    {
        Directory = directory;
        FilePath = filePath;
        SizeBytes = sizeBytes;
        Kind = kind;
    }

    private string Directory { get; }

    /// <summary>The stored file.</summary>
    public string FilePath { get; }

    /// <summary>The stored file's name.</summary>
    public string FileName => Path.GetFileName(FilePath);

    public long SizeBytes { get; }

    public InstallerKind Kind { get; }

    public bool IsAgentSetup => Kind == InstallerKind.VelriNorAgent;

    public string SilentArguments => InstallerDetector.SilentArguments(Kind);

    /// <summary>One prefilled suggestion the operator can keep or clear.</summary>
    public string Hint => Kind switch
    {
        InstallerKind.Msi => "Windows Installer package — installs silently (/qn /norestart) "
            + "automatically.",
        InstallerKind.Unknown => "Installer type not recognised — enter its silent switch "
            + "(e.g. /S, /quiet, /silent), otherwise it will wait for input on a hidden screen and fail.",
        _ => $"Detected {InstallerDetector.DisplayName(Kind)} installer — silent switch filled in.",
    };

    public static string? Validate(string fileName, long size)
    {
        var extension = Path.GetExtension(fileName).ToLowerInvariant();
        if (extension is not (".exe" or ".msi"))
            return "Choose an .exe or .msi installer.";
        if (size <= 0)
            return "That file is empty.";
        if (size > MaxBytes)
            return "Installers can be at most 2 GB.";
        return null;
    }

    /// <summary>Keeps only the file name — the directory may say anything.</summary>
    public static string SafeFileName(string fileName)
    {
        // A path may arrive with either separator — drop any directory prefix.
        var invalid = Path.GetInvalidFileNameChars();
        var name = Path
            .GetFileName(fileName.Replace('\\', '/').Split('/')[^1])
            .Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c)
            .ToArray();
        var safe = new string(name).Trim().TrimEnd('.');
        var extension = Path.GetExtension(safe);
        if (safe.Length > 120)
            safe = safe[..(120 - extension.Length)] + extension;
        return Path.GetFileNameWithoutExtension(safe).Length == 0 ? "installer" + extension : safe;
    }

    /// <summary>
    ///   Streams the source straight to its temporary file in chunks — never buffered, since
    ///   installers run over 100 MB.
    /// </summary>
    public static async Task<InstallerUpload> ReceiveAsync(
        Stream source, string fileName, long size,
        IProgress<double>? progress, CancellationToken ct, string? tempRoot = null)
    {
        if (Validate(fileName, size) is { } error)
            throw new InvalidDataException(error);
        var root = tempRoot ?? Path.Combine(
            Path.GetTempPath(), "VelriNor.WebPortal", "uploads");
        var directory = Path.Combine(root, Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(directory);
        var filePath = Path.Combine(directory, SafeFileName(fileName));
        try
        {
            await using var file = new FileStream(
                filePath, FileMode.CreateNew, FileAccess.Write, FileShare.None, ChunkSize, useAsync: true);
            var written = await CopyInChunksAsync(source, file, size, progress, ct);
            await file.DisposeAsync();
            return new InstallerUpload(directory, filePath, written, InstallerDetector.Detect(filePath));
        }
        catch
        {
            // A failure half way (a dropped network) must not leave the partial file behind.
            TryDelete(directory);
            throw;
        }
    }

    /// <summary>The copying loop on its own, provable without a web request in hand.</summary>
    internal static async Task<long> CopyInChunksAsync(
        Stream source, Stream destination, long expected, IProgress<double>? progress, CancellationToken ct)
    {
        // The browser announces the size, so a sender that lies or streams past the declared part
        // is cut off at it rather than filling the disk.
        var limit = Math.Min(expected, MaxBytes);
        var buffer = new byte[ChunkSize];
        long copied = 0;
        int read;
        while ((read = await source.ReadAsync(buffer.AsMemory(), ct)) > 0)
        {
            copied += read;
            if (copied > limit)
                throw new InvalidDataException("The file is larger than announced.");
            await destination.WriteAsync(buffer.AsMemory(0, read), ct);
            progress?.Report(limit == 0 ? 1 : (double)copied / limit);
        }
        if (copied != expected)
            throw new InvalidDataException("The upload was incomplete — choose the file again.");
        return copied;
    }

    public void Dispose() => TryDelete(Directory);

    private static void TryDelete(string directory)
    {
        try
        {
            System.IO.Directory.Delete(directory, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A locked file stays in its temp folder instead of breaking the portal.
        }
    }
}
