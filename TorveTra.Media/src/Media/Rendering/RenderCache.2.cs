using TorveTra.Model;
using TorveTra.Projects;

namespace TorveTra.Media.Rendering;

/// <summary>
/// What survives between renders of the same recording, so changing one setting stops re-deriving every other one:
/// cursor tracks by spring stiffness, cursor artwork by recording folder, and the last camera placement together with the inputs it was planned from.
/// </summary>
public sealed class RenderCache
{
    private readonly object _lock = new();
    private readonly Dictionary<double, CursorTrack> _tracks = new();
    /// <summary>
    /// Only one folder's artwork is held; asking for another folder misses until it is remembered.
    /// </summary>
    private (string Folder, Dictionary<int, CursorArtwork> Artwork)? _artwork;
    /// <summary>
    /// Only the latest placement is kept, so switching back to earlier settings replans.
    /// </summary>
    private (PlacementInputs Inputs, CameraPlacement Result)? _placement;

    public CursorTrack? CursorTrack(double? stiffness)
    {
        // A null stiffness is stored under -1 so it can be a dictionary key; a real stiffness of
        // -1 would share that slot.
        lock (_lock) return _tracks.TryGetValue(stiffness ?? -1, out var t) ? t : null;
    }

    public void Remember(CursorTrack track, double? stiffness)
    {
        lock (_lock) _tracks[stiffness ?? -1] = track;
    }

    public Dictionary<int, CursorArtwork>? Artwork(string folder)
    {
        // Folder names compare without case, matching Windows paths.
        lock (_lock) return _artwork is { } a && string.Equals(a.Folder, folder, StringComparison.OrdinalIgnoreCase) ? a.Artwork : null;
    }

    public void Remember(Dictionary<int, CursorArtwork> shapes, string folder)
    {
        lock (_lock) _artwork = (folder, shapes);
    }

    /// <summary>
    /// Everything a placement depends on. The camera is matched by its effect, its framing and each zoom segment's timing, scale, focus, pans and click times
    /// rather than by reference, so an equal camera rebuilt for a new plan still finds the remembered placement.
    /// </summary>
    public sealed record PlacementInputs(CameraTrack Camera, double CursorSmoothing, bool ShowCursor, double CameraSize, CameraShape CameraShape, CameraPlacement.Place Place, double Padding, SizeD Output, double Duration)
    {
        public bool Equals(PlacementInputs? other) =>
            other is not null && CursorSmoothing == other.CursorSmoothing && ShowCursor == other.ShowCursor && CameraSize == other.CameraSize
            && CameraShape == other.CameraShape && Place == other.Place && Padding == other.Padding && Output == other.Output
            && Duration == other.Duration && SameCamera(Camera, other.Camera);

        /// <summary>
        /// The camera is left out of the hash since it has no value hash; equal inputs still hash
        /// equal, and SameCamera settles the rest in Equals.
        /// </summary>
        public override int GetHashCode() =>
            HashCode.Combine(CursorSmoothing, ShowCursor, CameraSize, CameraShape, Place, Padding, Output, Duration);

        private static bool SameCamera(CameraTrack a, CameraTrack b)
        {
            if (a.Effect != b.Effect || a.Strength != b.Strength) return false;
            // Framings match by base scale and by the follow track they use, so a different follow
            // track means a different placement.
            if ((a.Framing?.BaseScale) != (b.Framing?.BaseScale) || a.Framing?.Follow != b.Framing?.Follow) return false;
            if (a.Segments.Count != b.Segments.Count) return false;
            for (int i = 0; i < a.Segments.Count; i++)
            {
                var (x, y) = (a.Segments[i], b.Segments[i]);
                if (x.ZoomInStart != y.ZoomInStart || x.ZoomInEnd != y.ZoomInEnd || x.ZoomOutStart != y.ZoomOutStart || x.ZoomOutEnd != y.ZoomOutEnd) return false;
                if (x.Scale != y.Scale || x.Focus != y.Focus) return false;
                if (!x.Pans.SequenceEqual(y.Pans)) return false;
                // Click times are compared in order as well as pans, since either can move where
                // the camera looks.
                if (!x.ClickTimes.SequenceEqual(y.ClickTimes)) return false;
            }
            return true;
        }
    }

    public CameraPlacement? Placement(PlacementInputs inputs)
    {
        lock (_lock) return _placement is { } p && p.Inputs.Equals(inputs) ? p.Result : null;
    }

    public void Remember(CameraPlacement result, PlacementInputs inputs)
    {
        lock (_lock) _placement = (inputs, result);
    }
}
