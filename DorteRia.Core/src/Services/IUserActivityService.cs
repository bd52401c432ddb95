namespace DorteRia.Core.Services;

/// <summary>The low-level activity observations the engine reads each tick.</summary>
public interface IUserActivityService
{
    TimeSpan GetIdleTime();
    bool IsSessionLocked();
    /// <summary>
    /// Default body: implementations that can't name the input report "n/a", the engine's initial
    /// value.
    /// </summary>
    public string DescribeLastInput() => "n/a";
}
