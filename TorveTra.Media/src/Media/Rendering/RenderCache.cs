using System;
using System.Collections.Generic;
using System.Linq;
using TorveTra.Model;

namespace TorveTra.Media.Rendering;

/// Reuses the whole-clip analyses across renders: placement and reframing are expensive to run.
/// A retry with identical inputs reuses the earlier result instead of computing it again.
public sealed class RenderCache {
    private readonly object _lock = new object();
    /// <summary>
    /// Keyed by stiffness, so tracks for several smoothing settings stay cached side by side. The
    /// other caches below hold one entry, and each Remember replaces it.
    /// </summary>
    private readonly Dictionary<double, CursorTrack> _tracks = new Dictionary<double, CursorTrack>();
    private (RenderCache.ReframeInputs Inputs, ReframePath Path)? _reframe;
    private (string ArtworkFolder, Dictionary<int, CursorArtwork> Shapes)? _artwork;
    private (RenderCache.PlacementInputs Inputs, CameraPlacement Result)? _placement;

    /// Exactly the same segment list: timings, scale, focus, pans and click times. Editing can rewrite the framings without
    /// changing the timings, so this is what tells the cached placement to follow them.
    private static bool SameSegments(IReadOnlyList<ZoomSegment> a, IReadOnlyList<ZoomSegment> b) {
        // Lists of different length never match, so the loop below can index both lists at the
        // same position.
        if (a.Count != b.Count) {
            return false;
        }
        for (int i = 0; i < a.Count; i++) {
            ZoomSegment left = a[i];
            ZoomSegment right = b[i];
            // Any difference in one segment's timing, scale, focus, pans or click times means the
            // cached placement no longer fits.
            if (left.ZoomInStart != right.ZoomInStart || left.ZoomInEnd != right.ZoomInEnd || left.ZoomOutStart != right.ZoomOutStart
                || left.ZoomOutEnd != right.ZoomOutEnd || left.Scale != right.Scale || left.Focus != right.Focus || !left.Pans.SequenceEqual(right.Pans) || !left.ClickTimes.SequenceEqual(right.ClickTimes)) {
                return false;
            }
        }
        return true;
    }

    /// The cursor track remembered for the stiffness, or null when none is cached yet. A null stiffness (smoothing off)
    /// is stored under -1.
    public CursorTrack CursorTrack(double? stiffness) {
        lock (_lock) {
            // Null stiffness uses the key -1, so it matches only what was remembered with a null
            // stiffness.
            return _tracks.TryGetValue(stiffness ?? -1, out CursorTrack? track) ? track : null;
        }
    }

    public void Remember(CursorTrack track, double? stiffness) {
        lock (_lock) {
            _tracks[stiffness ?? -1] = track;
        }
    }

    /// The camera path remembered for identical inputs, or null when the cached one was computed for different inputs.
    public ReframePath Reframe(RenderCache.ReframeInputs inputs) {
        lock (_lock) {
            // Only the most recently remembered inputs can match. The comparison uses the record's
            // own Equals below.
            if (_reframe is { } stored && stored.Inputs.Equals(inputs)) {
                return stored.Path;
            }
        }
        return null;
    }

    public void Remember(ReframePath path, RenderCache.ReframeInputs inputs) {
        lock (_lock) {
            _reframe = (inputs, path);
        }
    }

    /// The cursor artwork remembered for the folder, or null when it was loaded from a different folder.
    public Dictionary<int, CursorArtwork> Artwork(string folder) {
        lock (_lock) {
            // Folders that differ only in letter case count as the same folder.
            if (_artwork is { } stored && string.Equals(stored.ArtworkFolder, folder, StringComparison.OrdinalIgnoreCase)) {
                return stored.Shapes;
            }
        }
        return null;
    }

    public void Remember(Dictionary<int, CursorArtwork> shapes, string folder) {
        lock (_lock) {
            _artwork = (folder, shapes);
        }
    }

    /// The camera placement this export needs, reused from a retry whose placement inputs are the same.
    public CameraPlacement Placement(RenderCache.PlacementInputs inputs) {
        lock (_lock) {
            if (_placement is { } stored && stored.Inputs.Equals(inputs)) {
                return stored.Result;
            }
        }
        return null;
    }

    public void Remember(CameraPlacement result, RenderCache.PlacementInputs inputs) {
        lock (_lock) {
            _placement = (inputs, result);
        }
    }

    /// Everything the camera placement depends on. The camera track is compared by its effect, strength, framing and
    /// segments rather than by reference.
    public sealed record PlacementInputs(CameraTrack Camera, double CursorSmoothing, bool ShowCursor, double CameraSize, CameraShape CameraShape, CameraPlacement.Place Place, double Padding, SizeD Output, double Duration) {
        public bool Equals(PlacementInputs? other) {
            return other is not null && CursorSmoothing == other.CursorSmoothing && ShowCursor == other.ShowCursor && CameraSize == other.CameraSize
                && CameraShape == other.CameraShape && Place == other.Place && Padding == other.Padding && Output == other.Output
                && Duration == other.Duration && SameCamera(Camera, other.Camera);
        }

        public override int GetHashCode() {
            // Camera is left out of the hash because it is compared structurally. Every field
            // hashed here is also compared in Equals, so equal inputs always hash alike.
            return HashCode.Combine(CursorSmoothing, ShowCursor, CameraSize, CameraShape, Place, Padding, Output, Duration);
        }

        private static bool SameCamera(CameraTrack a, CameraTrack b) {
            // The framing path must be the same object, while its base scale is compared by value.
            // Two tracks that both lack framing pass this check.
            if (a.Effect != b.Effect || a.Strength != b.Strength || a.Segments.Count != b.Segments.Count || a.Framing?.BaseScale != b.Framing?.BaseScale || !ReferenceEquals(a.Framing?.Path, b.Framing?.Path)) {
                return false;
            }
            // The counts already match here, so this only compares the segments element by
            // element.
            return RenderCache.SameSegments(a.Segments, b.Segments);
        }
    }

    /// Everything the camera path depends on. The pointer track compares by reference, and the keyframes element by element
    /// so that an edit which keeps their count still invalidates.
    public sealed record ReframeInputs(SizeD Window, double Duration, CursorTrack Pointer, IReadOnlyList<FrameKeyframe> Keyframes, bool Follows) {
        public bool Equals(ReframeInputs? other) {
            return other is not null && Window == other.Window && Duration == other.Duration && Follows == other.Follows
                && ReferenceEquals(Pointer, other.Pointer) && Keyframes.SequenceEqual(other.Keyframes);
        }

        public override int GetHashCode() {
            // Pointer is compared by reference and the keyframes element by element, so only their
            // count goes into the hash.
            return HashCode.Combine(Window, Duration, Follows, Keyframes.Count);
        }
    }
}
