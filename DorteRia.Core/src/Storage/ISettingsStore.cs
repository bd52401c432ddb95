/*
 * Persists settings, the setup-complete flag, the guardian secret hash and free string key-value
 * pairs; GetValue may return null.
 */
using DorteRia.Core.Models;

namespace DorteRia.Core.Storage;

public interface ISettingsStore
{
    BurnoutSettings Load();
    void Save(BurnoutSettings settings);

    bool IsSetupComplete();
    void SetSetupComplete(bool complete);

    string GetGuardianSecretHash();
    void SetGuardianSecretHash(string hash);

    string? GetValue(string key);
    void SetValue(string key, string value);
}
