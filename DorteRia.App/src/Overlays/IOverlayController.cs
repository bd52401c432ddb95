using DorteRia.Core.Models;
using DorteRia.Shared;

namespace DorteRia.App.Overlays;

/// <summary>
/// What the coordinator and the customize tab ask of the break presentation.
/// </summary>
public interface IOverlayController
{
    /// <summary>True while a break overlay, a preview or the break toast is up.</summary>
    bool IsActive { get; }

    void Show(RuntimeState state, BurnoutSettings settings);

    void UpdateCountdown(RuntimeState state, DateTimeOffset now);

    /// <summary>Shows, updates or closes the warning toast; a hold closes it.</summary>
    void UpdateWarning(RuntimeState state, BurnoutSettings settings, string? hold = null);

    void Hide();

    /// <summary>Shows the break as the given customization would draw it, without a real break.</summary>
    void ShowPreview(BurnoutSettings settings, BreakCustomization customization);
}
