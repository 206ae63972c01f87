using Windows.Devices.Enumeration;
using TorveTra.Resources;

namespace TorveTra.Recording;

/// <summary>Whether Windows lets the app use the camera and the microphone, as its privacy settings stand now.</summary>
public static class PrivacyAccess
{
    public static DeviceAccessStatus Camera() => DeviceAccessInformation.CreateFromDeviceClass(DeviceClass.VideoCapture).CurrentStatus;

    public static DeviceAccessStatus Microphone() => DeviceAccessInformation.CreateFromDeviceClass(DeviceClass.AudioCapture).CurrentStatus;

    /// <summary>The state in words, for the settings.</summary>
    public static string Describe(DeviceAccessStatus status) => status switch
    {
        DeviceAccessStatus.Allowed => Strings.Privacy_Allowed,
        DeviceAccessStatus.DeniedByUser => Strings.Privacy_DeniedByUser,
        DeviceAccessStatus.DeniedBySystem => Strings.Privacy_DeniedBySystem,
        _ => Strings.Privacy_Unknown,
    };
}
