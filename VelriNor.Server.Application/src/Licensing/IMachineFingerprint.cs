namespace VelriNor.Server.Application.Licensing;

/// <summary>A value identifying the machine this server runs on.</summary>
public interface IMachineFingerprint
{
    /// <summary>
    /// A property with no arguments: one value for the whole running server.
    /// </summary>
    string Value { get; }
}
