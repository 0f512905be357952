using System.Security;
using System.Text.Json;
using VelriNor.Server.Application.Licensing;
using VelriNor.Server.Infrastructure.Security;
using Microsoft.Win32;

namespace VelriNor.Server.Infrastructure.Licensing;

/// <summary>
/// Keeps the licensing marker (installation id, trial start, clock mark) outside the database, so a
/// database restore cannot restart the trial: a protected file in the server's data folder and, on
/// Windows, a registry value. Copies that cannot be read or parsed are skipped.
/// </summary>
public sealed class LicenseLocalMarkerStore : ILicenseLocalMarkerStore
{
    private const string RegistryKey = @"Software\VelriNor\Server";
    private const string RegistryValue = "LicensingMarker";

    public static string MarkerPath { get; } = Path.Combine(ProtectedFiles.ServerDataDirectory, "licensing", "marker.json");

    private readonly object _lock = new();

    public IReadOnlyList<LocalLicensingMarker> ReadAll()
    {
        var markers = new List<LocalLicensingMarker>();
        lock (_lock)
        {
            foreach (var json in ReadCopies())
            {
                try
                {
                    if (JsonSerializer.Deserialize<LocalLicensingMarker>(json) is { } marker)
                        markers.Add(marker);
                }
                catch (JsonException)
                {
                }
            }
        }
        return markers;
    }

    public void Write(LocalLicensingMarker marker)
    {
        var json = JsonSerializer.Serialize(marker);
        lock (_lock)
        {
            try
            {
                ProtectedFiles.WriteProtected(MarkerPath, System.Text.Encoding.UTF8.GetBytes(json));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    using var key = Registry.LocalMachine.CreateSubKey(RegistryKey);
                    key.SetValue(RegistryValue, json, RegistryValueKind.String);
                }
                catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException)
                {
                }
            }
        }
    }

    private static IEnumerable<string> ReadCopies()
    {
        string? fromFile = null;
        try
        {
            if (File.Exists(MarkerPath))
                fromFile = File.ReadAllText(MarkerPath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
        if (fromFile is not null)
            yield return fromFile;

        if (OperatingSystem.IsWindows())
        {
            string? fromRegistry = null;
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(RegistryKey);
                fromRegistry = key?.GetValue(RegistryValue) as string;
            }
            catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException)
            {
            }
            if (fromRegistry is not null)
                yield return fromRegistry;
        }
    }
}
