namespace DorteRia.Core.Services;

public interface IBreakHoldSource
{
    // Human-readable reason or null when nothing's currently freezing the break.
    string? CurrentHold();
}
