using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Input;
using System.Windows.Threading;

using Caldevel.Interop;

namespace Caldevel.Infrastructure;

/// <summary>
/// An application-wide low-level keyboard hook, running on its own thread.
///
/// A bound chord is consumed and its action runs on the dispatcher. In capture mode the
/// pressed chord is delivered to the capture callback instead.
/// </summary>
internal sealed class GlobalHotkeyHook : IDisposable
{
    public GlobalHotkeyHook(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        // Kept in a field so the delegate passed to native code is not collected while the hook
        // can still call it.
        _proc = HookProc;

        _thread = new Thread(Run) { IsBackground = true, Name = "caldevel toetsenbordhaak" };
        _thread.Start();
        // Blocks until Run has tried to install the hook, so IsActive is settled when the
        // constructor returns.
        _ready.Wait();
    }

    public bool IsActive => _hook != 0;

    /// <summary>
    /// Bindings and Capture are replaced whole. The hook thread reads both under the lock as one
    /// snapshot.
    /// </summary>
    public IReadOnlyDictionary<HotkeyGesture, Action> Bindings
    {
        get { lock (_gate) { return _bindings; } }
        set { lock (_gate) { _bindings = value; } }
    }

    /// <summary>The next pressed chord is delivered here instead of triggering.</summary>
    public Action<HotkeyGesture>? Capture
    {
        get { lock (_gate) { return _capture; } }
        set { lock (_gate) { _capture = value; } }
    }

    // -----------------------------------------------------------------------

    private void Run()
    {
        _threadId = NativeMethods.GetCurrentThreadId();

        _hook = NativeMethods.SetWindowsHookEx(NativeMethods.WH_KEYBOARD_LL, _proc, NativeMethods.GetModuleHandle(null), 0);
        // Signalled before the failure check, so the constructor never waits forever when
        // installation fails.
        _ready.Set();

        if (_hook == 0) return;

        // Low-level hook callbacks arrive through this message loop. It ends when WM_QUIT makes
        // GetMessage return 0, or on an error (-1).
        while (NativeMethods.GetMessage(out _, 0, 0, 0) > 0) { }

        NativeMethods.UnhookWindowsHookEx(_hook);
        _hook = 0;
    }

    private nint HookProc(int nCode, nint wParam, nint lParam)
    {
        // Returning 1 swallows the key for every other application. Negative codes always go on to
        // the next hook.
        if (nCode >= 0 && Handle(wParam.ToInt32(), Marshal.PtrToStructure<NativeMethods.KBDLLHOOKSTRUCT>(lParam)))
            return 1;

        return NativeMethods.CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    private bool Handle(int message, NativeMethods.KBDLLHOOKSTRUCT data)
    {
        int virtualKey = (int)data.vkCode;

        // The mask key this hook sends itself passes straight through.
        if (virtualKey == MaskKey) return false;

        bool down = message is NativeMethods.WM_KEYDOWN or NativeMethods.WM_SYSKEYDOWN;
        bool up = message is NativeMethods.WM_KEYUP or NativeMethods.WM_SYSKEYUP;

        if (up)
        {
            if (virtualKey != _heldVk) return false;
            _heldVk = 0;
            return true;
        }

        if (!down) return false;

        // Repeats of a consumed key are swallowed as well, up to its key-up.
        if (virtualKey == _heldVk) return true;

        var key = KeyInterop.KeyFromVirtualKey(virtualKey);
        if (key == Key.None || HotkeyGesture.IsModifierKey(key)) return false;

        var pressed = new HotkeyGesture(CurrentModifiers(), key);

        Action<HotkeyGesture>? capture;
        IReadOnlyDictionary<HotkeyGesture, Action> bindings;

        lock (_gate)
        {
            capture = _capture;
            bindings = _bindings;
        }

        // Actions run later on the dispatcher, so the hook returns at once. A capture callback
        // wins over any binding.
        if (capture is not null)
            _ = _dispatcher.BeginInvoke(() => capture(pressed));
        else if (bindings.TryGetValue(pressed, out var action))
            _ = _dispatcher.BeginInvoke(action);
        else
            return false;

        // Set only once a key is consumed, so unbound keys never start being swallowed.
        _heldVk = virtualKey;

        // Releasing Alt or Win after a consumed key would open the menu bar or the Start
        // menu; pressing an unassigned key in between prevents that.
        if ((pressed.Modifiers & (ModifierKeys.Alt | ModifierKeys.Windows)) != 0)
        {
            NativeMethods.keybd_event(MaskKey, 0, 0, UIntPtr.Zero);
            NativeMethods.keybd_event(MaskKey, 0, NativeMethods.KEYEVENTF_KEYUP, UIntPtr.Zero);
        }

        return true;
    }

    private static ModifierKeys CurrentModifiers()
    {
        var modifiers = ModifierKeys.None;
        if (IsDown(NativeMethods.VK_CONTROL)) modifiers |= ModifierKeys.Control;
        if (IsDown(NativeMethods.VK_MENU)) modifiers |= ModifierKeys.Alt;
        if (IsDown(NativeMethods.VK_SHIFT)) modifiers |= ModifierKeys.Shift;
        if (IsDown(NativeMethods.VK_LWIN) || IsDown(NativeMethods.VK_RWIN)) modifiers |= ModifierKeys.Windows;
        return modifiers;
    }

    private static bool IsDown(int virtualKey) => (NativeMethods.GetAsyncKeyState(virtualKey) & 0x8000) != 0;

    // -----------------------------------------------------------------------

    public void Dispose()
    {
        // WM_QUIT ends the loop in Run, which then unhooks. The one-second join keeps disposal
        // from hanging.
        if (_threadId != 0)
        {
            _ = NativeMethods.PostThreadMessage(_threadId, NativeMethods.WM_QUIT, 0, 0);
            _ = _thread.Join(TimeSpan.FromSeconds(1));
        }

        _ready.Dispose();
    }

    // An unassigned virtual key.
    private const byte MaskKey = 232;

    private readonly Dispatcher _dispatcher;
    private readonly Thread _thread;
    private readonly NativeMethods.LowLevelKeyboardProc _proc;
    private readonly ManualResetEventSlim _ready = new();
    private readonly object _gate = new();
    private uint _threadId;
    private nint _hook;
    private IReadOnlyDictionary<HotkeyGesture, Action> _bindings = new Dictionary<HotkeyGesture, Action>();
    private Action<HotkeyGesture>? _capture;

    // The key-down being consumed, so its repeats and the key-up are swallowed
    // alike. Zero when no key caldevel consumed is down.
    private int _heldVk;
}
