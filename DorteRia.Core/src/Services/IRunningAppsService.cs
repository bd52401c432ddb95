/*
 * Exposes the executable names of running processes as a read-only collection.
 */
namespace DorteRia.Core.Services;

public interface IRunningAppsService
{
    IReadOnlyCollection<string> RunningExeNames { get; }
}
