/*
 * Turns a secret into a salted PBKDF2 string and checks secrets against such strings. Hash draws a
 * fresh random salt on each call, so hashing the same secret twice gives two different strings;
 * Verify rereads the iterations, salt and key from the stored string and derives again.
 */
using System.Security.Cryptography;

namespace DorteRia.Core.Security;

// Salted PBKDF2-SHA256. Storage format:
// "{iterationCount}:{saltBase64}:{derivedKeyBase64}" — self-describing, so
// the iteration count can change later without invalidating anything already
// stored.
public sealed class Pbkdf2SecretHasher : ISecretHasher
{
    private const int SaltSize = 16;
    private const int KeySize = 32;
    private const int Iterations = 100_000;
    private const char Delimiter = ':';
    private static readonly HashAlgorithmName Algorithm = HashAlgorithmName.SHA256;

    public string Hash(string secret)
    {
        // A null or empty secret throws here, whereas Verify returns false for it.
        ArgumentException.ThrowIfNullOrEmpty(secret);
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var key = Rfc2898DeriveBytes.Pbkdf2(secret, salt, Iterations, Algorithm, KeySize);
        // Gives "100000:" followed by a 24-character Base64 salt (16 bytes), ":" and a
        // 44-character Base64 key (32 bytes).
        return string.Join(Delimiter, Iterations, Convert.ToBase64String(salt), Convert.ToBase64String(key));
    }

    public bool Verify(string secret, string encodedHash)
    {
        if (string.IsNullOrEmpty(secret) || string.IsNullOrEmpty(encodedHash))
        {
            return false;
        }

        var parts = encodedHash.Split(Delimiter);
        // Needs exactly three parts with an integer first part; "1:abc" fails here.
        if (parts.Length != 3 || !int.TryParse(parts[0], out var iterations))
        {
            return false;
        }

        byte[] salt, expectedKey;
        try
        {
            salt = Convert.FromBase64String(parts[1]);
            expectedKey = Convert.FromBase64String(parts[2]);
        }
        catch (FormatException)
        {
            return false;
        }

        // Iterations and key length come from the stored string, not the constants, so a value
        // written with other settings can still match.
        var actualKey = Rfc2898DeriveBytes.Pbkdf2(secret, salt, iterations, Algorithm, expectedKey.Length);

        // Constant-time comparison.
        return CryptographicOperations.FixedTimeEquals(actualKey, expectedKey);
    }
}
