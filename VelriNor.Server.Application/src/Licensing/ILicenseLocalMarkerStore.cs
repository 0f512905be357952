namespace VelriNor.Server.Application.Licensing;

/// <summary>Reads and writes the local licensing markers.</summary>
public interface ILicenseLocalMarkerStore
{
    /// <summary>
    /// Reads every stored marker at once, while Write stores one at a time.
    /// </summary>
    IReadOnlyList<LocalLicensingMarker> ReadAll();

    void Write(LocalLicensingMarker marker);
}
