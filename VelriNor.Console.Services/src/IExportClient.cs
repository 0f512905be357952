namespace VelriNor.Console.Services;

/// <summary>Client side of the Excel export; calls the server over mTLS with the console caller certificate.</summary>
public interface IExportClient
{
}
