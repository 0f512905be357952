using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Konscious.Security.Cryptography;
using VelriNor.Shared.Security;

namespace VelriNor.Server.Infrastructure.Auth;

/// <summary>
/// Argon2id password hashes stored as <c>iterations.memoryKiB.parallelism.salt.hash</c> (salt and hash
/// in base64), the format of LoginCommandHandler's dummy hash: 4 passes over 64 MiB on 2 lanes, a
/// 16-byte salt and a 32-byte hash. Verify takes the parameters from the stored string.
/// </summary>
public sealed class Argon2PasswordHasher : IPasswordHasher
{
    private const int Iterations = 4;
    private const int MemoryKiB = 65536;
    private const int Parallelism = 2;
    private const int SaltBytes = 16;
    private const int HashBytes = 32;

    public string Hash(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var hash = Compute(password, salt, Iterations, MemoryKiB, Parallelism, HashBytes);
        return string.Join('.',
            Iterations.ToString(CultureInfo.InvariantCulture),
            MemoryKiB.ToString(CultureInfo.InvariantCulture),
            Parallelism.ToString(CultureInfo.InvariantCulture),
            Convert.ToBase64String(salt),
            Convert.ToBase64String(hash));
    }

    /// <summary>False for a wrong password and for a stored value that is not in this format.</summary>
    public bool Verify(string password, string hash)
    {
        var parts = hash.Split('.');
        if (parts.Length != 5
            || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var iterations)
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var memoryKiB)
            || !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var parallelism)
            || iterations < 1 || parallelism < 1 || memoryKiB < 8 * parallelism)
        {
            return false;
        }

        byte[] salt, expected;
        try
        {
            salt = Convert.FromBase64String(parts[3]);
            expected = Convert.FromBase64String(parts[4]);
        }
        catch (FormatException)
        {
            return false;
        }
        if (expected.Length == 0)
        {
            return false;
        }

        var actual = Compute(password, salt, iterations, memoryKiB, parallelism, expected.Length);
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    private static byte[] Compute(string password, byte[] salt, int iterations, int memoryKiB, int parallelism, int length)
    {
        using var argon2 = new Argon2id(Encoding.UTF8.GetBytes(password))
        {
            Salt = salt,
            Iterations = iterations,
            MemorySize = memoryKiB,
            DegreeOfParallelism = parallelism,
        };
        return argon2.GetBytes(length);
    }
}
