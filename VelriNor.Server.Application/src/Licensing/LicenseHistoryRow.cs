using VelriNor.Server.Domain;
using VelriNor.Shared.Licensing;

namespace VelriNor.Server.Application.Licensing;

/// <summary>One row of the licence audit trail (FR-LIC-16) — the stored row and, when it parses, the document it holds.</summary>
public sealed record LicenseHistoryRow(License Row, LicenseDocument? Document, LicenseTrustedKey? SigningKey = null);
