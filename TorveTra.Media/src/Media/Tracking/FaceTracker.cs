using System;
using System.Collections.Generic;
using System.Linq;
using TorveTra.Model;

namespace TorveTra.Media.Tracking;

/// <summary>
/// Follows a face. Fifteen times per video second it finds every face the model sees, keeps the one that best overlaps and lies nearest the last found, and says where it is going.
/// Where no face is found the head stays put — the tracker remembers how the head was framed and holds that framing against where it last was.
/// </summary>
public sealed class FaceTracker(IFaceFinder finder) : ITargetTracker
{
    private readonly IFaceFinder finder = finder;

    /// <summary>The tracker's rate, in looks per video second.</summary>
    public const double Rate = 15;
    /// <summary>
    /// This is about 0.0667 s between looks.
    /// </summary>
    public double Every => 1 / Rate;

    private RectD _face;
    private RectD _box;
    private bool _lost;

    /// <summary>The head, given the face.</summary>
    public static RectD Head(RectD face) =>
        new(face.X - face.Width * 0.3, face.Y - face.Height * 0.45, face.Width * 1.6, face.Height * 1.75);

    /// <summary>
    /// The face to stay with: the largest of the faces worth staying with. A face *centred in the region* is the subject, and that wins over whichever
    /// is merely bigger — on stage the subject is one face of several, and the difference between choosing well and choosing badly is most of the tracking.
    /// Failing all that, the one with the most of its own area inside the area.
    /// </summary>
    public static RectD? FaceIn(IReadOnlyList<RectD> faces, RectD area)
    {
        // A face whose centre lies in the area wins, and the largest such face is chosen.
        var among = faces.Where(f => area.Contains(f.Center)).OrderByDescending(f => f.Width * f.Height).ToList();
        if (among.Count > 0)
            return among[0];

        // Otherwise the face with the largest overlap wins. The result is null when no face
        // touches the area.
        RectD? best = null;
        var cover = 0d;
        foreach (var face in faces)
        {
            var part = face.Intersect(area);
            var share = part.Width * part.Height;
            if (share > cover)
            {
                cover = share;
                best = face;
            }
        }
        return best;
    }

    public void Start(GreyFrame frame, RectD box)
    {
        _lost = false;
        // With no face found, the box is taken as a head and Head is undone. A head 160x175 at
        // (170,155) gives a face 100x100 at (200,200).
        _face = FaceIn(finder.Find(frame), box) ?? new(
            box.X + box.Width * 0.3 / 1.6, box.Y + box.Height * 0.45 / 1.75,
            box.Width / 1.6, box.Height / 1.75);
        // The user's box is kept as drawn, not replaced by Head. Its framing relative to the face
        // is what Next preserves.
        _box = box;
    }

    public (RectD Box, bool Seen) Next(GreyFrame frame)
    {
        (RectD face, double score)? found = null;
        foreach (var face in finder.Find(frame))
        {
            var size = face.Width / Math.Max(_face.Width, 1e-6);
            // Only the width ratio is tested. A face half or twice the last one's width is still
            // accepted.
            if (size is < 0.5 or > 2)
                continue;

            var away = face.Center.DistanceTo(_face.Center);
            // While following, the reach is 1.2 face widths. Once lost, it widens to three widths
            // or a quarter of the frame's longest edge, whichever is larger. An 80 px face in a
            // 1280 frame gives 96, then 320.
            var within = _lost ? Math.Max(3 * _face.Width, 0.25 * Math.Max(frame.Width, frame.Height)) : 1.2 * _face.Width;
            if (away > within)
                continue;

            var part = face.Intersect(_face);
            // The score is overlap as a share of the candidate's own area plus nearness, each
            // between 0 and 1. Any candidate that passes the tests scores above 0.
            var score = part.Width * part.Height / Math.Max(face.Width * face.Height, 1e-6) + 1 / (1 + away);
            if (score > (found?.score ?? 0))
                found = (face, score);
        }

        if (found is not { } location)
        {
            _lost = true;
            // The face is left as last seen, so the wider search is centred there.
            return (_box, false);
        }

        var (match, _) = location;
        var sx = match.Width / Math.Max(_face.Width, 1e-6);
        var sy = match.Height / Math.Max(_face.Height, 1e-6);
        // The box moves and scales with the face, keeping its offset. If the face doubles in size,
        // the box's offset and size double too.
        _box = new(match.X + (_box.X - _face.X) * sx, match.Y + (_box.Y - _face.Y) * sy, _box.Width * sx, _box.Height * sy);
        _face = match;
        _lost = false;
        return (_box, true);
    }
}
