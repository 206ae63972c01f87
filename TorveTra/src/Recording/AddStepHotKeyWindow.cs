using System.Runtime.InteropServices;
using System.Windows.Interop;
using TorveTra.Foundation;
using TorveTra.Resources;

namespace TorveTra.Recording;

/// <summary>
/// Holds the add-step shortcut (<see cref="AddStepHotKey"/>) for the whole system while a session
/// records, through a hidden window of its own. A shortcut another app holds already is logged and
/// the session goes on without it.
/// </summary>
public sealed class AddStepHotKeyWindow : IDisposable
{
    private const int WM_HOTKEY = 0x0312;
    private const int Id = 1;
    private static readonly nint HWND_MESSAGE = -3;

    private readonly Action _onPressed;
    private readonly HwndSource _window;
    private readonly bool _registered;

    public AddStepHotKeyWindow(Action onPressed)
    {
        _onPressed = onPressed;
        _window = new HwndSource(new HwndSourceParameters(Strings.App_Name) { WindowStyle = 0, ParentWindow = HWND_MESSAGE });
        _window.AddHook(OnMessage);
        _registered = RegisterHotKey(_window.Handle, Id, AddStepHotKey.Modifiers, AddStepHotKey.Key);
        if (!_registered)
            Log.Write($"The add-step shortcut {AddStepHotKey.DisplayString} could not be held (error {Marshal.GetLastPInvokeError()}).");
    }

    public void Dispose()
    {
        if (_registered) UnregisterHotKey(_window.Handle, Id);
        _window.Dispose();
    }

    private nint OnMessage(nint window, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == WM_HOTKEY && wParam == Id)
        {
            handled = true;
            _onPressed();
        }
        return 0;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint window, int id);
}
