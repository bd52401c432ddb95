/*
 * Supplies the current time as a DateTimeOffset through one property.
 */
namespace DorteRia.Core.Timing;

public interface IClock
{
    DateTimeOffset Now { get; }
}
