using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using TorveTra.Model;
using TorveTra.Resources;

namespace TorveTra.Recording;

/// <summary>
/// The icon a session shows in the taskbar's notification area: its tip tells the time recorded,
/// a click on it stops the session, and it carries the session's warnings as a balloon.
/// </summary>
public sealed class NotificationIcon : IDisposable
{
    /// <summary>The message the shell sends the icon's window about the mouse on the icon.</summary>
    private const int CallbackMessage = 0x8000 + 1;
    private const int WM_LBUTTONUP = 0x0202;
    private const uint NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2;
    private const uint NIF_MESSAGE = 0x01, NIF_ICON = 0x02, NIF_TIP = 0x04, NIF_INFO = 0x10, NIIF_INFO = 0x01;
    private const int IDI_APPLICATION = 32512;
    private static readonly nint HWND_MESSAGE = -3;

    private readonly Action _onStop;
    /// <summary>The hidden window the shell talks to.</summary>
    private readonly HwndSource _window;
    private NOTIFYICONDATA _data;

    public NotificationIcon(Action onStop)
    {
        _onStop = onStop;
        _window = new HwndSource(new HwndSourceParameters(Strings.App_Name) { WindowStyle = 0, ParentWindow = HWND_MESSAGE });
        _window.AddHook(OnMessage);
        _data = new NOTIFYICONDATA
        {
            cbSize = Marshal.SizeOf<NOTIFYICONDATA>(), hWnd = _window.Handle, uID = 1,
            uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP, uCallbackMessage = CallbackMessage,
            // PLACEHOLDER ART: the app has no icon of its own yet, so the standard one stands in.
            hIcon = LoadIcon(0, IDI_APPLICATION), szTip = Strings.App_Name,
        };
        Shell_NotifyIcon(NIM_ADD, ref _data);
    }

    /// <summary>Shows a note by the icon.</summary>
    public void ShowBalloon(string title, string text)
    {
        _data.szInfoTitle = title;
        _data.szInfo = text;
        _data.dwInfoFlags = NIIF_INFO;
        _data.uFlags |= NIF_INFO;
        Shell_NotifyIcon(NIM_MODIFY, ref _data);
        // Shown once: later changes to the tip leave it be.
        _data.uFlags &= ~NIF_INFO;
    }

    /// <summary>Puts the time recorded, and whether the session is paused, in the icon's tip.</summary>
    public void Update(bool paused, double elapsed)
    {
        var tip = string.Format(CultureInfo.CurrentCulture, paused ? Strings.Session_TrayPaused : Strings.Session_TrayRecording,
            Chapters.Stamp(elapsed));
        if (tip == _data.szTip) return;
        _data.szTip = tip;
        Shell_NotifyIcon(NIM_MODIFY, ref _data);
    }

    public void Dispose()
    {
        Shell_NotifyIcon(NIM_DELETE, ref _data);
        _window.Dispose();
    }

    private nint OnMessage(nint window, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == CallbackMessage && (int)lParam == WM_LBUTTONUP)
        {
            handled = true;
            _onStop();
        }
        return 0;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATA
    {
        public int cbSize;
        public nint hWnd;
        public uint uID, uFlags;
        public int uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;
        public uint dwState, dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szInfo;
        public uint uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    [DllImport("shell32.dll", EntryPoint = "Shell_NotifyIconW", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(uint message, ref NOTIFYICONDATA data);

    [DllImport("user32.dll", EntryPoint = "LoadIconW")]
    private static extern nint LoadIcon(nint instance, nint name);
}
