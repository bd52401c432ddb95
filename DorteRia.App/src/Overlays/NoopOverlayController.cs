/*
 * Implements IOverlayController with no visible effect: Show sets IsActive, Hide clears it, and
 * the countdown, warning and preview calls ignore their arguments.
 */
using System;
using DorteRia.Core.Models;
using DorteRia.Shared;

namespace DorteRia.App.Overlays;

/// <summary>
/// No-op overlay implementation that only tracks whether it is active.
/// </summary>
public sealed class NoopOverlayController : IOverlayController
{
    /// <summary>
    /// Starts false; only Show and Hide change it, and repeating either call is harmless.
    /// </summary>
    public bool IsActive { get; private set; }

    public void Show(RuntimeState state, BurnoutSettings settings) => IsActive = true;

    public void UpdateCountdown(RuntimeState state, DateTimeOffset now) { }

    public void UpdateWarning(RuntimeState state, BurnoutSettings settings, string? hold = null) { }

    public void Hide() => IsActive = false;

    public void ShowPreview(BurnoutSettings settings, BreakCustomization customization) { }
}
