namespace VelriNor.Shared.Security;

/// <summary>
/// Salted, slow one-way hash of an account password. The stored form carries its own parameters and salt.
/// </summary>
public interface IPasswordHasher
{
    /// <summary>Hashes <paramref name="password"/> with a fresh salt.</summary>
    string Hash(string password);

    /// <summary>
    /// True when <paramref name="password"/> matches <paramref name="encodedHash"/>. A malformed hash gives false
    /// rather than throwing, and costs about as much as a real one.
    /// </summary>
    bool Verify(string password, string encodedHash);
}
