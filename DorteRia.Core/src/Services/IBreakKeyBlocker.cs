/*
 * Start takes the moment the block should end; Stop ends it.
 */
namespace DorteRia.Core.Services;

public interface IBreakKeyBlocker
{
    void Start(DateTimeOffset until);

    void Stop();
}
