using System.Runtime.InteropServices;
using TorveTra.Foundation;
using TorveTra.Media.Capture;
using TorveTra.Projects;
using TorveTra.Resources;

namespace TorveTra.Recording;

/// <summary>
/// The global input hook a session runs: where the pointer moves, the mouse buttons pressed and,
/// when asked, the keys typed and the shortcuts pressed, in desktop pixels and recording-clock
/// ticks. The hooks run on a thread of their own, so the system's input never waits on the UI.
/// Nothing is noted while paused.
/// </summary>
public sealed class InputLogger : IDisposable
{
    /// <summary>A mouse button pressed: when, where on the desktop, and which.</summary>
    public readonly record struct Press(long Time, int X, int Y, MouseButton Button);

    /// <summary>A pointer that stood still this long (0.1 s, in ticks) before moving again was at rest.</summary>
    private const long Rest = 1_000_000;

    private const int WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14;
    private const int WM_QUIT = 0x0012, WM_KEYDOWN = 0x0100, WM_SYSKEYDOWN = 0x0104, WM_MOUSEMOVE = 0x0200,
        WM_LBUTTONDOWN = 0x0201, WM_RBUTTONDOWN = 0x0204, WM_MBUTTONDOWN = 0x0207;
    private const int VK_BACK = 0x08, VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_SPACE = 0x20, VK_LWIN = 0x5B, VK_RWIN = 0x5C;
    private const uint LLKHF_EXTENDED = 0x01, MAPVK_VK_TO_CHAR = 2, PM_NOREMOVE = 0;

    private readonly bool _typing, _logsShortcuts;
    private readonly object _lock = new();
    private readonly List<(long Time, int X, int Y)> _moves = [];
    private readonly List<Press> _presses = [];
    private readonly List<long> _logged = [];
    private readonly List<(long Time, KeyKind Kind)> _keys = [];
    private readonly List<(long Time, string Label)> _shortcuts = [];
    /// <summary>Held here so the collector keeps them while Windows calls them.</summary>
    private readonly HookProc _mouseProc, _keyboardProc;
    private readonly Thread _thread;
    private uint _threadId;
    /// <summary>Volatile because the UI thread sets it while the hook thread reads it.</summary>
    private volatile bool _paused;

    /// <summary>A button was pressed; raised on the hook's thread.</summary>
    public event Action<Press>? Clicked;

    public bool Paused { get => _paused; set => _paused = value; }

    public InputLogger(bool typing, bool shortcuts)
    {
        _typing = typing;
        _logsShortcuts = shortcuts;
        _mouseProc = OnMouse;
        _keyboardProc = OnKey;
        // The pointer's place at the start, so the trail has one before the first move.
        if (GetCursorPos(out var at)) _moves.Add((RecordingClock.Now, at.X, at.Y));
        using var ready = new ManualResetEventSlim();
        _thread = new Thread(() => Run(ready)) { IsBackground = true, Name = "Input hook" };
        _thread.Start();
        ready.Wait();
    }

    /// <summary>Everything noted so far.</summary>
    public (List<(long Time, int X, int Y)> Moves, List<Press> Presses, List<long> Logged,
        List<(long Time, KeyKind Kind)> Keys, List<(long Time, string Label)> Shortcuts) Snapshot()
    {
        lock (_lock) return ([.. _moves], [.. _presses], [.. _logged], [.. _keys], [.. _shortcuts]);
    }

    public void Dispose()
    {
        PostThreadMessage(_threadId, WM_QUIT, 0, 0);
        _thread.Join();
    }

    private void Run(ManualResetEventSlim ready)
    {
        _threadId = GetCurrentThreadId();
        // Gives the thread its message queue, so Dispose can post to it from now on.
        PeekMessage(out _, 0, 0, 0, PM_NOREMOVE);
        var module = GetModuleHandle(null);
        var mouse = SetWindowsHookEx(WH_MOUSE_LL, _mouseProc, module, 0);
        var keyboard = _typing || _logsShortcuts ? SetWindowsHookEx(WH_KEYBOARD_LL, _keyboardProc, module, 0) : 0;
        if (mouse == 0 || keyboard == 0 && (_typing || _logsShortcuts))
            Log.Write($"The input hook could not be set (error {Marshal.GetLastPInvokeError()}).");
        ready.Set();
        // Windows calls the hooks from inside this loop.
        while (GetMessage(out _, 0, 0, 0) > 0) { }
        if (mouse != 0) UnhookWindowsHookEx(mouse);
        if (keyboard != 0) UnhookWindowsHookEx(keyboard);
    }

    private nint OnMouse(int code, nint message, nint data)
    {
        if (code >= 0 && !_paused)
        {
            var info = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(data);
            var now = RecordingClock.Now;
            MouseButton? button = (int)message switch
            {
                WM_LBUTTONDOWN => MouseButton.Left,
                WM_RBUTTONDOWN => MouseButton.Right,
                WM_MBUTTONDOWN => MouseButton.Middle,
                _ => null,
            };
            // A press on the session's own controls works them: it is no click of the recording.
            if (button is not null && Native.GetWindowThreadProcessId(WindowFromPoint(info.pt), out var owner) != 0
                && owner == (uint)Environment.ProcessId) button = null;
            Press? press = button is { } b ? new(now, info.pt.X, info.pt.Y, b) : null;
            lock (_lock)
            {
                if (press is { } p) _presses.Add(p);
                else if (message == WM_MOUSEMOVE)
                {
                    // A move after a still spell: the pointer rested where it was until just now.
                    if (_moves.Count > 0 && now - _moves[^1].Time > Rest) _logged.Add(now - 1);
                    _moves.Add((now, info.pt.X, info.pt.Y));
                }
            }
            if (press is { } pressed) Clicked?.Invoke(pressed);
        }
        return CallNextHookEx(0, code, message, data);
    }

    private nint OnKey(int code, nint message, nint data)
    {
        if (code >= 0 && !_paused && message is WM_KEYDOWN or WM_SYSKEYDOWN)
            Note(Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(data));
        return CallNextHookEx(0, code, message, data);
    }

    /// <summary>
    /// A key that goes with Ctrl, Alt or the Windows key is a shortcut ("Ctrl+Shift+S"); one
    /// without them is typing, by its kind. A modifier alone is neither.
    /// </summary>
    private void Note(KBDLLHOOKSTRUCT key)
    {
        var vk = (int)key.vkCode;
        if (vk is VK_SHIFT or VK_CONTROL or VK_MENU or VK_LWIN or VK_RWIN or >= 0xA0 and <= 0xA5) return;
        var now = RecordingClock.Now;
        bool ctrl = Down(VK_CONTROL), alt = Down(VK_MENU), shift = Down(VK_SHIFT), win = Down(VK_LWIN) || Down(VK_RWIN);
        if (ctrl || alt || win)
        {
            if (!_logsShortcuts) return;
            var name = new char[64];
            var length = GetKeyNameText((int)(key.scanCode << 16 | ((key.flags & LLKHF_EXTENDED) != 0 ? 1u << 24 : 0)), name, name.Length);
            if (length <= 0) return;
            // In the order the add-step shortcut is shown in, the Windows key first.
            var parts = new List<string>();
            if (win) parts.Add("Win");
            if (ctrl) parts.Add(Strings.Key_Ctrl);
            if (alt) parts.Add("Alt");
            if (shift) parts.Add(Strings.Key_Shift);
            parts.Add(new string(name, 0, length));
            lock (_lock) _shortcuts.Add((now, string.Join("+", parts)));
            return;
        }
        if (!_typing) return;
        // A key that gives no character (an arrow, F5, Delete) is no typing.
        KeyKind? kind = vk switch
        {
            VK_SPACE => KeyKind.Space,
            VK_BACK => KeyKind.Backspace,
            _ => MapVirtualKey((uint)vk, MAPVK_VK_TO_CHAR) != 0 ? KeyKind.Character : null,
        };
        if (kind is { } k) lock (_lock) _keys.Add((now, k));
    }

    private static bool Down(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    private delegate nint HookProc(int code, nint message, nint data);

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSLLHOOKSTRUCT { public POINT pt; public uint mouseData, flags, time; public nint dwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct KBDLLHOOKSTRUCT { public uint vkCode, scanCode, flags, time; public nint dwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG { public nint hwnd; public uint message; public nint wParam, lParam; public uint time; public POINT pt; }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int hook, HookProc proc, nint module, uint threadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);

    [DllImport("user32.dll")]
    private static extern int GetMessage(out MSG message, nint window, uint first, uint last);

    [DllImport("user32.dll")]
    private static extern bool PeekMessage(out MSG message, nint window, uint first, uint last, uint remove);

    [DllImport("user32.dll")]
    private static extern bool PostThreadMessage(uint thread, int message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT point);

    [DllImport("user32.dll")]
    private static extern nint WindowFromPoint(POINT point);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vk);

    [DllImport("user32.dll", EntryPoint = "MapVirtualKeyW")]
    private static extern uint MapVirtualKey(uint code, uint mapType);

    [DllImport("user32.dll", EntryPoint = "GetKeyNameTextW", CharSet = CharSet.Unicode)]
    private static extern int GetKeyNameText(int lParam, char[] name, int size);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? name);
}
