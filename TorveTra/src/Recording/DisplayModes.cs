using System.Runtime.InteropServices;

namespace TorveTra.Recording;

/// <summary>What a display can show, as Windows lists its modes.</summary>
public static class DisplayModes
{
    private const int ENUM_CURRENT_SETTINGS = -1;

    /// <summary>
    /// The refresh rates the display (by its device name, "\\.\DISPLAY1") offers at the resolution
    /// it shows now, lowest first; none when Windows does not know the display.
    /// </summary>
    public static List<int> FrameRateChoices(string deviceName)
    {
        var current = new DEVMODE { dmSize = (short)Marshal.SizeOf<DEVMODE>() };
        if (!EnumDisplaySettings(deviceName, ENUM_CURRENT_SETTINGS, ref current)) return [];
        var rates = new SortedSet<int>();
        for (var i = 0; ; i++)
        {
            // Made afresh for each mode, with no room for the driver's own data.
            var mode = new DEVMODE { dmSize = current.dmSize };
            if (!EnumDisplaySettings(deviceName, i, ref mode)) break;
            // 0 and 1 stand for the hardware's own default, not for a rate.
            if (mode.dmPelsWidth == current.dmPelsWidth && mode.dmPelsHeight == current.dmPelsHeight && mode.dmDisplayFrequency > 1)
                rates.Add(mode.dmDisplayFrequency);
        }
        return [.. rates];
    }

    [DllImport("user32.dll", EntryPoint = "EnumDisplaySettingsW", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string deviceName, int mode, ref DEVMODE devMode);

    /// <summary>A display mode, as Win32 hands it over; dmSize must hold the structure's size.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string dmDeviceName;
        public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public int dmFields;
        public int dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }
}
