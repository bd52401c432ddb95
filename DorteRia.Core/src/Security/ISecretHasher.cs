/*
 * Turns a secret into an encoded hash string and checks a secret against it.
 */
namespace DorteRia.Core.Security;

public interface ISecretHasher
{
    string Hash(string secret);
    bool Verify(string secret, string encodedHash);
}
