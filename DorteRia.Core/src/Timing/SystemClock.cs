namespace DorteRia.Core.Timing;

/// <summary>
/// The machine's local time with its offset, so local dates and the stored offsets agree.
/// </summary>
public sealed class SystemClock : IClock
{
    public DateTimeOffset Now => DateTimeOffset.Now;
}
