namespace VelriNor.Shared.Licensing;

/// <summary>Online activation of a pasted license: the service binds it to the installation and answers with the license.</summary>
public sealed record ActivateRequest : ILicenseServiceRequest
{
    public required string Product { get; init; }

    /// <summary>The license text as pasted (normalized).</summary>
    public required string LicenseKey { get; init; }

    public required Guid InstallationId { get; init; }
    public required string ServerVersion { get; init; }
    public required string MachineName { get; init; }
    public required string MachineFingerprint { get; init; }
    public required string Nonce { get; init; }
    public required DateTimeOffset RequestedAt { get; init; }
}

/// <summary>Asks the service for a trial license for this installation.</summary>
public sealed record TrialRequest : ILicenseServiceRequest
{
    public required string Product { get; init; }
    public required Guid InstallationId { get; init; }
    public required string ServerVersion { get; init; }
    public required string MachineName { get; init; }
    public required string MachineFingerprint { get; init; }
    public required string Nonce { get; init; }
    public required DateTimeOffset RequestedAt { get; init; }

    /// <summary>Contact address for the trial, if the operator gave one.</summary>
    public string? Email { get; init; }

    public bool HasWebsite { get; init; }
}

/// <summary>The regular online check of the current license (or the built-in trial's id).</summary>
public sealed record LicenseCheckRequest : ILicenseServiceRequest
{
    public required string Product { get; init; }
    public required Guid LicenseId { get; init; }
    public required Guid InstallationId { get; init; }
    public required string ServerVersion { get; init; }
    public required int SeatsUsed { get; init; }
    public required string MachineName { get; init; }
    public required string MachineFingerprint { get; init; }
    public bool TamperDetected { get; init; }
    public bool ClockRollbackDetected { get; init; }
    public required string Nonce { get; init; }
    public required DateTimeOffset RequestedAt { get; init; }

    /// <summary>Kid of the key that signed the current license, when there is one.</summary>
    public string? KeyId { get; init; }
}
