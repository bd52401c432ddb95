/*
 * Loads and saves break customization, and raises Changed with the customization object.
 */
using DorteRia.Core.Models;

namespace DorteRia.Core.Storage;

public interface ICustomizationStore
{
    BreakCustomization Load();
    void Save(BreakCustomization customization);

    event EventHandler<BreakCustomization>? Changed;
}
