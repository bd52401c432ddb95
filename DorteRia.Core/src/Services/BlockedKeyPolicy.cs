namespace DorteRia.Core.Services;

/// <summary>
/// Pure decision logic for the low-level keyboard hook's blocked-key
/// matrix, kept free of Win32 so it is unit-testable.
///
/// The Windows keys, Alt+Tab, Alt+Escape, Alt+Space, Alt+F4 and
/// Ctrl+Escape are swallowed.
/// </summary>
public static class BlockedKeyPolicy
{
    private const int VK_TAB = 0x09;
    private const int VK_ESCAPE = 0x1B;
    private const int VK_SPACE = 0x20;
    private const int VK_LWIN = 0x5B;
    private const int VK_RWIN = 0x5C;
    private const int VK_F4 = 0x73;

    /// <param name="virtualKey">Win32 virtual key code (for example 0x5B = VK_LWIN).</param>
    /// <param name="altDown">Alt is held.</param>
    /// <param name="ctrlDown">Control is held.</param>
    public static bool ShouldSwallow(int virtualKey, bool altDown, bool ctrlDown)
    {
        // The Windows keys are swallowed with or without modifiers.
        if (virtualKey is VK_LWIN or VK_RWIN)
        {
            return true;
        }
        if (altDown)
        {
            switch (virtualKey)
            {
                case VK_TAB:
                case VK_ESCAPE:
                case VK_SPACE:
                case VK_F4:
                    return true;
                default:
                    break;
            }
        }
        // Ctrl+Escape opens the Start menu like the Windows key. Everything else passes, including
        // plain Escape.
        return ctrlDown && virtualKey == VK_ESCAPE;
    }
}
