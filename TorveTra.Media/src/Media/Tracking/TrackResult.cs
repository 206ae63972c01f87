namespace TorveTra.Media.Tracking;

using TorveTra.Model;

/// <summary>A whole job's worth of tracking: the box, every frame, and where it could not be found.</summary>
public sealed record TrackResult(List<BlurBox> Path, List<LostSpan> Lost);
