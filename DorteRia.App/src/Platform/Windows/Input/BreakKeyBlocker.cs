using System.ComponentModel;
using System.Runtime.InteropServices;
using DorteRia.App;
using DorteRia.Core.Services;

namespace DorteRia.Platform.Windows.Input;

/// <summary>
/// Swallows the keys that would leave the break overlay (see BlockedKeyPolicy) through a
/// low-level keyboard hook. The hook runs on its own thread because Windows calls it through
/// that thread's message loop, and a busy UI thread would stall every key press system-wide.
/// </summary>
public sealed class BreakKeyBlocker : IBreakKeyBlocker
{
    private const int WH_KEYBOARD_LL = 13;
    private const int HC_ACTION = 0;
    private const uint WM_QUIT = 0x0012;
    private const uint WM_TIMER = 0x0113;
    private const uint PM_NOREMOVE = 0x0000;
    private const uint LLKHF_ALTDOWN = 0x20;
    private const int VK_CONTROL = 0x11;
    private const uint ExpiryCheckMs = 1000;

    private readonly object _gate = new();
    // Kept in a field: the hook holds only a native pointer to it, so a collected delegate would
    // crash the process on the next key press.
    private readonly LowLevelKeyboardProc _hookProc;
    private Thread? _thread;
    private uint _threadId;
    private long _untilUtcTicks;

    public BreakKeyBlocker()
    {
        _hookProc = HookCallback;
    }

    public void Start(DateTimeOffset until)
    {
        lock (_gate)
        {
            Interlocked.Exchange(ref _untilUtcTicks, until.UtcTicks);
            if (_thread != null)
            {
                return;
            }
            // Not disposed here: the thread sets it again on the way out, after Start has returned.
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() => Run(ready)) { IsBackground = true, Name = "DorteRia.BreakKeyBlocker" };
            _thread = thread;
            thread.Start();
            // Waits until the thread has its message queue and id, so a Stop right after Start
            // has somewhere to post WM_QUIT.
            ready.Wait();
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            if (_thread == null)
            {
                return;
            }
            PostThreadMessage(_threadId, WM_QUIT, IntPtr.Zero, IntPtr.Zero);
            _thread = null;
        }
    }

    private void Run(ManualResetEventSlim ready)
    {
        var hook = IntPtr.Zero;
        var timer = UIntPtr.Zero;
        try
        {
            // PeekMessage creates the thread's message queue, which PostThreadMessage needs.
            PeekMessage(out _, IntPtr.Zero, 0, 0, PM_NOREMOVE);
            _threadId = GetCurrentThreadId();
            hook = SetWindowsHookEx(WH_KEYBOARD_LL, _hookProc, GetModuleHandle(null), 0);
            if (hook == IntPtr.Zero)
            {
                CrashLog.Write("keyBlocker.hook", new Win32Exception(Marshal.GetLastWin32Error()));
                return;
            }
            // A thread timer wakes the loop now and then so it can end itself at the end time.
            timer = SetTimer(IntPtr.Zero, UIntPtr.Zero, ExpiryCheckMs, IntPtr.Zero);
            ready.Set();

            // The hook is called from inside GetMessage; no window means nothing to dispatch.
            while (GetMessage(out var msg, IntPtr.Zero, 0, 0) > 0)
            {
                if (msg.message == WM_TIMER && TryEndOnExpiry())
                {
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            CrashLog.Write("keyBlocker.run", ex);
        }
        finally
        {
            if (timer != UIntPtr.Zero)
            {
                KillTimer(IntPtr.Zero, timer);
            }
            if (hook != IntPtr.Zero)
            {
                UnhookWindowsHookEx(hook);
            }
            // Covers the early returns, where Start is still waiting.
            ready.Set();
            lock (_gate)
            {
                if (_thread == Thread.CurrentThread)
                {
                    _thread = null;
                }
            }
        }
    }

    /// <summary>
    /// Decided under the lock, so a Start that moves the end time either lands before this check
    /// or finds no thread and starts a new one.
    /// </summary>
    private bool TryEndOnExpiry()
    {
        lock (_gate)
        {
            if (DateTimeOffset.UtcNow.UtcTicks < Interlocked.Read(ref _untilUtcTicks))
            {
                return false;
            }
            if (_thread == Thread.CurrentThread)
            {
                _thread = null;
            }
            return true;
        }
    }

    private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        // Keys pass once the end time is reached, even before the loop notices and unhooks.
        if (nCode == HC_ACTION && DateTimeOffset.UtcNow.UtcTicks < Interlocked.Read(ref _untilUtcTicks))
        {
            var info = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
            var altDown = (info.flags & LLKHF_ALTDOWN) != 0;
            // The hook sees keys before the async key state is updated for them, but Ctrl is
            // pressed first, so its state is already current.
            var ctrlDown = (GetAsyncKeyState(VK_CONTROL) & 0x8000) != 0;
            if (BlockedKeyPolicy.ShouldSwallow((int)info.vkCode, altDown, ctrlDown))
            {
                // A non-zero result keeps the key from the rest of the hook chain and the target.
                return 1;
            }
        }
        return CallNextHookEx(IntPtr.Zero, nCode, wParam, lParam);
    }

    private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct KBDLLHOOKSTRUCT
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        public UIntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG
    {
        public IntPtr hwnd;
        public uint message;
        public IntPtr wParam;
        public IntPtr lParam;
        public uint time;
        public int ptX;
        public int ptY;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    [DllImport("user32.dll")]
    private static extern int GetMessage(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PeekMessage(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PostThreadMessage(uint idThread, uint msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern UIntPtr SetTimer(IntPtr hWnd, UIntPtr nIDEvent, uint uElapse, IntPtr lpTimerFunc);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool KillTimer(IntPtr hWnd, UIntPtr uIDEvent);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? lpModuleName);
}
