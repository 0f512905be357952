namespace VelriNor.Server.Application.ServerSettings;

/// <summary>One step in a multi-step server operation.
/// Status is one of "ok", "failed", "skipped", "not_available".</summary>
public sealed record OperationStep(string Name, string Status, string Detail)
{
    /// <summary>
    /// Build steps through these factories rather than raw literals, so Status always holds one of
    /// the four documented spellings.
    /// </summary>
    public static OperationStep Ok(string name, string detail) => new(name, "ok", detail);
    public static OperationStep Failed(string name, string detail) => new(name, "failed", detail);
    public static OperationStep Skipped(string name, string detail) => new(name, "skipped", detail);
    public static OperationStep NotAvailable(string name, string detail) => new(name, "not_available", detail);
}
