/*
 * Load returns the saved runtime state, which may be null; Save stores it.
 */
using DorteRia.Shared;

namespace DorteRia.Core.Storage;

public interface IRuntimeStateStore
{
    RuntimeState? Load();

    void Save(RuntimeState state);
}
