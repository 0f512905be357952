using VelriNor.Agent.Core;
using Microsoft.Extensions.Configuration;

namespace VelriNor.Agent.Service;

/// <summary>Unwraps the one-time install token when it is stored as a protected
/// envelope. Plaintext tokens and envelopes that cannot be unprotected are left
/// untouched.</summary>
internal static class InstallTokenProtection {
    private const string TokenKey = "Agent:EnrollmentToken";

    public static void Decrypt(IConfigurationManager configuration) {
        var raw = configuration[TokenKey];
        if (string.IsNullOrEmpty(raw) || !AgentDataProtection.IsEnvelope(raw)) {
            return; // missing or plaintext; nothing to unwrap
        }
        var plain = AgentDataProtection.TryUnprotect(raw);
        if (plain is null) {
            return; // undecryptable envelope — keep the stored value as it is
        }
        // A source added later wins for this key, so the plaintext replaces the envelope for this
        // run only; the stored value stays protected.
        configuration.AddInMemoryCollection(new Dictionary<string, string?> { [TokenKey] = plain });
    }
}
