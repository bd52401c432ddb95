/*
 * Checks, adds or removes this program's registration for automatic start.
 */
namespace DorteRia.Core.Services;

public interface IStartupService
{
    bool IsRegistered();
    void Register();
    void Unregister();
}
