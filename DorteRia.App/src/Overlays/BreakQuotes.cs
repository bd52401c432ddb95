/*
 * Holds a fixed set of fifty short encouragement lines in one static string array; nothing else is
 * defined here, so any choosing, rotating or formatting of lines is up to the code that reads it.
 */
namespace DorteRia.App.Overlays;

/// <summary>
/// Built-in short take-a-break lines for the overlay rotator.
/// </summary>
internal static class BreakQuotes
{
    /// <summary>
    /// The collection expression builds a plain string array of fifty entries, indices 0 to 49.
    /// readonly fixes only the field reference: the elements can still be overwritten by any code
    /// in the assembly, and every reader shares the same instance, so code that shuffles or edits
    /// lines should copy the array first. Pick indices with All.Length rather than a literal count,
    /// so adding or removing lines needs no other change. Entries run from a few words to several
    /// sentences and include em dashes, so the display must wrap text and use a font that has that
    /// character.
    /// </summary>
    public static readonly string[] All =
    [
        "Rest is not idleness — it's how your mind files away everything you just did.",
        "Your best ideas rarely arrive while you're staring at the problem.",
        "A pause is not a stop. It's how you keep going.",
        "The mind is like a muscle: it grows in the rest between efforts.",
        "Step away. The work will still be here — and you'll see it more clearly.",
        "Breaks aren't stolen from your work. They're invested in it.",
        "Even rivers have banks. Even focus needs edges.",
        "You can't pour from an empty cup. Refill.",
        "Stillness is where scattered thoughts come home.",
        "Ten minutes of rest now beats an hour of fog later.",
        "Your attention is finite. Spend it like it matters — and let it recover.",
        "The pause between notes is what makes the music.",
        "Nothing runs at full speed forever. Not machines, not minds.",
        "Look out a window. Let your eyes focus on something farther than a screen.",
        "A tired mind mistakes motion for progress.",
        "Creativity loves a wandering mind. Give yours somewhere to wander.",
        "Burnout is not a badge of honor. Rest is not a weakness.",
        "You are not behind. You are recharging.",
        "The best debugger is a short walk.",
        "Breathe in for four, hold for four, out for four. Repeat.",
        "Your shoulders are probably up by your ears right now. Let them drop.",
        "Small breaks are how big work gets finished.",
        "What you call a break, your brain calls maintenance.",
        "Sleep on it works. So does 'stretch on it'.",
        "Hard problems soften when you stop gripping them.",
        "Focus is a rhythm, not a marathon.",
        "Stand up. Your spine has been asking for this.",
        "The screen will wait. Your body keeps score.",
        "An idea in the shower is worth ten at the desk.",
        "Resting is doing something: it's called recovering.",
        "Your future self is built from the breaks you take today.",
        "Clarity comes from distance. Step back to see the whole picture.",
        "Drink some water. Seriously — right now.",
        "You've earned this pause. Every minute of it.",
        "Tension is who you think you should be. Relaxation is who you are.",
        "Let your thoughts settle like snow in a shaken globe.",
        "No one ever solved a hard problem by blinking less.",
        "Momentum matters, but so do brakes.",
        "The work expands to fill the time — so give some time back to yourself.",
        "A break is the shortest route between stuck and unstuck.",
        "Your mind did a lot for you this hour. Return the favor.",
        "Machines overheat. So do people. Cooling off is engineering, not laziness.",
        "The pause is part of the plan.",
        "Great work is a series of sprints, not one long held breath.",
        "Give your eyes the horizon. They were made for distance too.",
        "The most productive thing you can do right now is nothing.",
        "Walk away for ten minutes; come back ten percent smarter.",
        "Guard your energy the way you guard your time.",
        "Being unreachable for ten minutes is a superpower.",
        "This break is not an interruption of the work. It is part of the work.",
    ];
}
