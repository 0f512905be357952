/*
 * Immutable record describing one certificate; equality compares all five fields, including
 * NotAfter.
 */
namespace VelriNor.Server.Application.ServerSettings;

public sealed record CertificateDetails(
    string Subject,
    string Pin,
    string Thumbprint,
    DateTimeOffset NotAfter,
    string Source);
