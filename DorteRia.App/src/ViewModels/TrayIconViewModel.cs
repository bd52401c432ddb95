using CommunityToolkit.Mvvm.ComponentModel;
using DorteRia.Core.Models;
using DorteRia.Core.StateMachine;
using DorteRia.Shared;

namespace DorteRia.App.ViewModels;

public partial class TrayIconViewModel : ViewModelBase
{
    [ObservableProperty]
    private string _timeUntilBreakLabel = "DorteRia";

    [ObservableProperty]
    private string _modeLabel = "Mode: Password-locked";

    [ObservableProperty]
    private string _toolTip = "DorteRia";

    [ObservableProperty]
    private bool _canQuit = true;

    /// <param name="hold">
    /// The name of the activity holding the break back, or null when no break is
    /// on hold; while working it is shown instead of the countdown.
    /// </param>
    public void Update(RuntimeState state, BurnoutSettings settings, string? hold = null)
    {
        ModeLabel = "Mode: " + Display.Mode(settings.EnforcementMode);
        // Quit is offered in every state except an active break.
        CanQuit = state.FocusState is not FocusState.LockedBreak;

        // LockedBreak is checked first, so a hold never replaces the break label.
        if (state.FocusState == FocusState.LockedBreak)
        {
            TimeUntilBreakLabel = "On break";
        }
        else if (hold is not null && state.FocusState is FocusState.Idle or FocusState.Working or FocusState.PreBreakWarning)
        {
            TimeUntilBreakLabel = "Break on hold — " + hold + " is running";
        }
        else if (state.FocusState is FocusState.Idle or FocusState.Working or FocusState.PreBreakWarning)
        {
            TimeUntilBreakLabel = "Break in " + Display.Duration(FocusStateMachine.TimeUntilBreak(state, settings));
        }
        else
        {
            // Any other state shows its display name instead of a countdown.
            TimeUntilBreakLabel = Display.State(state.FocusState);
        }

        // The tooltip always repeats the current label.
        ToolTip = "DorteRia — " + TimeUntilBreakLabel;
    }
}
