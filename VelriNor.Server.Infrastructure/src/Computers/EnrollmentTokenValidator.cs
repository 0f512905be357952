/*
 * Checks an enrollment token against the configured shared token and, on a match, returns the
 * configured default tenant id; any other token yields null.
 */
using System.Security.Cryptography;
using System.Text;
using VelriNor.Server.Application.Computers;
using Microsoft.Extensions.Options;

namespace VelriNor.Server.Infrastructure.Computers;

/// <summary>
/// Shared-secret validator.
/// </summary>
public class EnrollmentTokenValidator : IEnrollmentTokenValidator
{
    private readonly EnrollmentOptions _options;

    public EnrollmentTokenValidator(IOptions<EnrollmentOptions> options)
    {
        _options = options.Value;
    }

    public Guid? Validate(string enrollmentToken)
    {
        // Hashing both sides gives equal-length 32-byte arrays, so FixedTimeEquals always compares
        // the full length whatever the incoming token's length.
        var incoming = SHA256.HashData(Encoding.UTF8.GetBytes(enrollmentToken));
        var expected = SHA256.HashData(Encoding.UTF8.GetBytes(_options.SharedToken));
        return CryptographicOperations.FixedTimeEquals(incoming, expected) ? _options.DefaultTenantId : null;
    }
}
