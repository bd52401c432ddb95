using System.Security.Cryptography;
using System.Text;

namespace DorteRia.Core.Security;

public static class LicenseValidator
{
    public const string KeyPrefix = "SB2-";
    /// <summary>
    /// "SB2A-" does not start with "SB2-", so neither kind of token can pass the other's prefix
    /// check.
    /// </summary>
    public const string ActivationPrefix = "SB2A-";

    // PUBLIC key only (verification side, SPKI PEM). This client can validate
    // offline but can never mint a valid key.
    private const string PublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEkO+aA9hTqrSssKHWmP8//ahmTasE
        tGt7uMB7fRH5oVlr6cgJFpETC6RgcOUST/ouUhj7xSrsT4nYxA5sLY34hg==
        -----END PUBLIC KEY-----
        """;

    // Trim + lowercase. Null/empty returns empty.
    public static string NormalizeEmail(string? email) => (email ?? string.Empty).Trim().ToLowerInvariant();

    // Trim + lowercase, so copy-paste formatting never causes a mismatch.
    public static string NormalizeMachineId(string? machineId) => (machineId ?? string.Empty).Trim().ToLowerInvariant();

    // SB2-<base64url(P-256 signature)>, signed message = the normalized email.
    public static bool IsValid(string? email, string? key)
    {
        var normalizedEmail = NormalizeEmail(email);
        // An empty email is rejected before any signature check, so no key can match it.
        return normalizedEmail.Length > 0 && Verify(normalizedEmail, key, KeyPrefix);
    }

    // SB2A-<base64url(signature)>, signed message =
    // "<normalized email>\n<normalized machine id>" — binds both identifiers
    // so a token can't be reused for a different email or another machine.
    public static bool IsActivationValid(string email, string machineId, string? token)
    {
        var normalizedEmail = NormalizeEmail(email);
        var normalizedMachineId = NormalizeMachineId(machineId);

        if (normalizedEmail.Length == 0 || normalizedMachineId.Length == 0)
        {
            return false;
        }

        // The separator and the order are part of the signed bytes, and any change breaks every
        // token already issued.
        return Verify($"{normalizedEmail}\n{normalizedMachineId}", token, ActivationPrefix);
    }

    private static bool Verify(string message, string? signed, string prefix)
    {
        // Surrounding whitespace is tolerated, but the prefix match is case-sensitive, so "sb2-"
        // fails.
        var value = signed?.Trim();
        if (value is null || !value.StartsWith(prefix, StringComparison.Ordinal))
        {
            return false;
        }

        byte[] signature;
        try
        {
            signature = Base64UrlDecode(value[prefix.Length..]);
        }
        catch (FormatException)
        {
            return false;
        }

        // IEEE P1363 layout: 32-byte r || 32-byte s = 64 bytes total for P-256.
        if (signature.Length != 64)
        {
            return false;
        }

        // A new ECDsa is created, loaded from the PEM and disposed on every call.
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(PublicKeyPem);
        // VerifyData hashes the UTF-8 message with SHA-256 itself, and by default it expects the
        // IEEE P1363 layout checked above.
        return ecdsa.VerifyData(
            Encoding.UTF8.GetBytes(message),
            signature,
            HashAlgorithmName.SHA256);
    }

    // ── Base64URL (RFC 4648 §5: no padding, '-'/'_' instead of '+'/'/') ───────
    private static byte[] Base64UrlDecode(string value)
    {
        var padded = value.Replace('-', '+').Replace('_', '/');
        // For example, a 64-byte signature is 86 characters unpadded; 86 % 4 = 2, so two '=' are
        // added to reach 88.
        var remainder = padded.Length % 4;
        var padding = remainder == 0 ? 0 : 4 - remainder;
        // Input that is already padded gives remainder 0 and is left alone, and bad characters
        // throw FormatException, which Verify catches.
        return Convert.FromBase64String(padded.PadRight(padded.Length + padding, '='));
    }
}
