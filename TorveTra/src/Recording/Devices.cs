using NAudio.CoreAudioApi;
using Windows.Devices.Enumeration;

namespace TorveTra.Recording;

/// <summary>The cameras and microphones to choose from, each by the id its recorder opens it with.</summary>
public static class Devices
{
    /// <summary>The cameras there are, by their device id (what MediaCapture takes).</summary>
    public static List<DeviceChoice> Cameras()
        => [.. DeviceInformation.FindAllAsync(DeviceClass.VideoCapture).AsTask().GetAwaiter().GetResult()
            .Where(d => d.IsEnabled).Select(d => new DeviceChoice(d.Id, d.Name))];

    /// <summary>The microphones in use, by their audio endpoint id (what <c>AudioRecorder.Microphone</c> takes).</summary>
    public static List<DeviceChoice> Microphones()
    {
        using var devices = new MMDeviceEnumerator();
        return [.. devices.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active).Select(d =>
        {
            using (d) return new DeviceChoice(d.ID, d.FriendlyName);
        })];
    }
}
