/*
 * Validate returns problem messages for settings; Clamp returns a set of settings brought into
 * range.
 */
using DorteRia.Core.Models;

namespace DorteRia.Core.Settings;

public interface ISettingsValidator
{
    IReadOnlyList<string> Validate(BurnoutSettings settings);
    BurnoutSettings Clamp(BurnoutSettings settings);
}
