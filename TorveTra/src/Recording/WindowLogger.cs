using System.Windows;
using TorveTra.Foundation;
using TorveTra.Media.Capture;
using TorveTra.Model;
using TorveTra.Projects;

namespace TorveTra.Recording;

/// <summary>
/// Notes where the windows over the captured area stand while a session records, ten times a
/// second, so a hidden area can later follow a window. Only a change is kept: each snapshot holds
/// until the next.
/// </summary>
public sealed class WindowLogger : IDisposable
{
    private readonly Int32Rect _area;
    private readonly Func<nint, bool>? _keep;
    private readonly System.Threading.Timer _timer;
    private readonly object _lock = new();
    /// <summary>The number each window is known by all through the recording.</summary>
    private readonly Dictionary<nint, int> _ids = [];
    private readonly List<(long Time, List<(int Id, Native.RECT Bounds)> Windows)> _snapshots = [];

    /// <summary>Logs the windows over <paramref name="area"/>, in desktop pixels; those
    /// <paramref name="keep"/> turns down are left out, and without it none is.</summary>
    public WindowLogger(Int32Rect area, Func<nint, bool>? keep)
    {
        _area = area;
        _keep = keep;
        // Fires at once and then every 100 ms on pool threads; runs that overlap take turns.
        _timer = new System.Threading.Timer(_ => Take(), null, 0, 100);
    }

    /// <summary>
    /// The snapshots, timed in seconds on the recording clock, with each window on the video's
    /// unit square: <paramref name="map"/> places a desktop point at a moment, and
    /// <paramref name="scaleAt"/> gives the video's pixels to a desktop pixel then, for a video
    /// <paramref name="width"/> by <paramref name="height"/>.
    /// </summary>
    public List<WindowSnapshot> Snapshot(Func<double, int, int, PointD> map, Func<double, double> scaleAt, int width, int height)
    {
        lock (_lock)
            return [.. _snapshots.Select(s =>
            {
                var time = RecordingClock.Seconds(s.Time);
                var scale = scaleAt(time);
                return new WindowSnapshot(time, [.. s.Windows.Select(w =>
                {
                    var corner = map(time, w.Bounds.Left, w.Bounds.Top);
                    return new LoggedWindow(w.Id, new RectD(corner.X, corner.Y, w.Bounds.Width * scale / width, w.Bounds.Height * scale / height));
                })]);
            })];
    }

    public void Dispose() => _timer.Dispose();

    /// <summary>The titled windows of other apps that show over the area, frontmost first.</summary>
    private void Take()
    {
        var now = RecordingClock.Now;
        var self = (uint)Environment.ProcessId;
        var windows = new List<(int Id, Native.RECT Bounds)>();
        lock (_lock)
        {
            Native.EnumWindows((handle, _) =>
            {
                if (!Native.IsWindowVisible(handle) || Native.IsIconic(handle) || Native.IsCloaked(handle)
                    || Native.WindowTitle(handle).Length == 0 || _keep?.Invoke(handle) == false)
                    return true;
                Native.GetWindowThreadProcessId(handle, out var process);
                if (process == self) return true;
                var bounds = Native.VisibleBounds(handle);
                if (bounds.Right <= _area.X || bounds.Left >= _area.X + _area.Width
                    || bounds.Bottom <= _area.Y || bounds.Top >= _area.Y + _area.Height)
                    return true;
                if (!_ids.TryGetValue(handle, out var id)) _ids[handle] = id = _ids.Count;
                windows.Add((id, bounds));
                return true;
            }, 0);
            if (_snapshots.Count == 0 || !_snapshots[^1].Windows.SequenceEqual(windows)) _snapshots.Add((now, windows));
        }
    }
}
