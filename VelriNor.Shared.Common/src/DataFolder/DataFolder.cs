namespace VelriNor.Shared;

/// <summary>The folder name the product's programs keep their data under (e.g. %LocalAppData%\VelriNor).</summary>
public static class DataFolder
{
    public const string Name = "VelriNor";
}
