/*
 * Supplies one string that identifies the current machine.
 */
namespace DorteRia.Core.Services;

public interface IMachineIdProvider
{
    string MachineId { get; }
}
