/*
 * Turns a blur region's follow settings into a path of boxes over time, plus the spans where the
 * target was lost. Run chooses the source: a window comes from the recorded window log through
 * TrackWindow, while a face or an area decodes the video to grey frames and goes through Track.
 * Track runs Pass forward and then backward from the anchor, with a fresh tracker for each pass,
 * and joins the two halves. Boxes stay as fractions of the frame and are turned into pixels only
 * for the tracker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TorveTra.Projects;
using TorveTra.Model;

namespace TorveTra.Media.Tracking;

/// <summary>What a "follow" pass could not do. Carries the target because the caller's answer depends on which one.</summary>
public sealed class FollowUnavailableException(BlurTarget target) : Exception(FollowWording.Follow(target))
{
    public BlurTarget Target { get; } = target;
}

/// <summary>
/// Turns one seed and the log or a video into a path. Nothing here touches a user interface, a window, or a player — the log and a video
/// are all that is involved.
/// </summary>
public static class BlurTracker
{
    /// <summary>Faces are looked for in the video at this size on its longest edge.</summary>
    public const int FaceSide = 1280;

    /// <summary>The side of the video a patch following a moving area is matched at: enough pixels that a marking is worth following, few enough that a minute is quick.</summary>
    public static int AreaSide(SizeD recording, RectD area)
    {
        // Picks a decode size at which the area's smaller side comes to about 16 pixels. Example:
        // 1920x1080 with an area of 0.05x0.1 gives sides of 96 and 108, so wanted = 1920*16/96 =
        // 320, which is raised to 640. An area only 0.01 wide gives 19.2, so the size is 1600.
        var longest = Math.Max(recording.Width, recording.Height);
        var smallest = Math.Min(area.Width * recording.Width, area.Height * recording.Height);

        var wanted = smallest > 0 ? longest * 16d / smallest : longest;
        // The floor is 640, or the recording's own size if that is smaller. An empty area decodes
        // at full size.
        return (int) Math.Clamp(Math.Max(640d, wanted), Math.Min(640d, longest), longest);
    }

    /// <summary>Follow a window through what the log recorded — near instant, no video decode.</summary>
    public static TrackResult TrackWindow(WindowLog log, BlurFollow follow, double start, double end)
    {
        var anchor = follow.Anchor;
        // The anchor time is clamped into the region, whichever order start and end come in.
        var time = Math.Clamp(anchor.Time, Math.Min(start, end), Math.Max(start, end));

        // The logged window is kept only if the log still has it at that time. Otherwise the
        // window under the anchor rectangle is used, or -1 when there is none.
        int window = follow.Window is int logged && log.At(time)?.Find(logged) is not null
            ? logged
            : log.WindowUnder(anchor.Rect, time) ?? -1;

        var (path, lost) = log.Track(window, follow.Seeds, start, end);
        return new(path, lost);
    }

    public static TrackResult Track(IGreyFrames frames, Func<ITargetTracker> tracker, BlurFollow follow, double start,
                                    double end, IProgress<double>? progress = null, CancellationToken cancel = default)
    {
        (start, end) = (Math.Min(start, end), Math.Max(start, end));

        var lower = start;
        var upper = end;

        var anchor = follow.Anchor with { Time = Math.Clamp(follow.Anchor.Time, lower, upper) };
        // The floor keeps the division safe when the region has zero length.
        var span = Math.Max(end - start, 1e-6);
        // Progress is split by the time on each side of the anchor. With start 0, end 10 and
        // anchor 2, the forward pass fills 0 to 0.8 and the backward pass fills 0.8 to 1.
        var forwardShare = (end - anchor.Time) / span;

        // Keyframes within 0.05 of the original anchor are dropped, and so is any that lands
        // within 0.002 of the clamped anchor after clamping. This keeps the tracker from
        // restarting on the anchor itself.
        var restarts = BlurTargets.IsSeen(follow.Target)
            ? follow.Keyframes
                .Where(k => Math.Abs(k.Time - follow.Anchor.Time) > 0.05)
                .Select(k => k with { Time = Math.Clamp(k.Time, lower, upper) })
                .Where(k => Math.Abs(k.Time - anchor.Time) > 0.002)
                .ToList()
            : [];

        // Pass takes restarts in list order, so the forward pass gets the later ones ascending and
        // the backward pass gets the earlier ones descending.
        var forward = Pass(frames.Forward(anchor.Time, end, cancel), tracker(), anchor,
            restarts.Where(k => k.Time > anchor.Time).OrderBy(k => k.Time).ToList(), end, 1,
            p => progress?.Report(p * forwardShare), cancel);

        var backward = Pass(frames.Backward(anchor.Time, start, cancel), tracker(), anchor,
            restarts.Where(k => k.Time < anchor.Time).OrderByDescending(k => k.Time).ToList(), start, -1,
            p => progress?.Report(forwardShare + p * (1 - forwardShare)), cancel);

        var merged = new List<BlurBox>();
        // Both paths begin with the anchor. The backward path is reversed and its index 0 skipped,
        // so the anchor appears once.
        for (var i = backward.Path.Count - 1; i >= 1; i--)
            merged.Add(backward.Path[i]);
        merged.AddRange(forward.Path);

        var lost = backward.Lost.Concat(forward.Lost).OrderBy(s => s.Start).ToList();
        progress?.Report(1);
        return new(BlurFollow.Simplified([.. merged.OrderBy(b => b.Time)]), Merged(lost));
    }

    private static TrackResult Pass(IEnumerable<GreyFrame> frames, ITargetTracker tracker, BlurBox anchor,
                                    List<BlurBox> restarts, double limit, int direction, Action<double> progress,
                                    CancellationToken cancel)
    {
        var path = new List<BlurBox> { anchor };
        var lost = new List<LostSpan>();
        double? unseen = null;

        var each = tracker.Every;
        var locked = false;
        var since = double.NaN;
        var area = anchor.Rect;
        // The floor keeps the progress division safe when the limit equals the anchor time.
        var distance = Math.Max(Math.Abs(limit - anchor.Time), 1e-6);
        var reported = 0d;

        var restart = 0;
        GreyFrame? last = null;

        foreach (var frame in frames)
        {
            cancel.ThrowIfCancellationRequested();
            last = frame;
            // The first frame, at the anchor time, only starts the tracker on the anchor box.
            if (!locked)
            {
                tracker.Start(frame, ToPixels(anchor.Rect, frame));
                locked = true;
                since = frame.Time;
                continue;
            }

            // A keyframe is due once the walk has reached its time in the pass direction.
            // Multiplying by direction makes one comparison serve both ways.
            if (restart < restarts.Count && (frame.Time - restarts[restart].Time) * direction >= -1e-6)
            {
                var keyframe = restarts[restart++];
                // The drifted position is recorded 1 ms short of the keyframe, on the side already
                // walked, so the path jumps to the keyframe instead of easing into it.
                var arrival = tracker.Next(frame).Box;
                path.Add(BlurBox.At(keyframe.Time - direction * 0.001, ToFractions(arrival, frame)));
                if (unseen is { } began)
                {
                    lost.Add(Span(began, keyframe.Time));
                    unseen = null;
                }
                tracker.Start(frame, ToPixels(keyframe.Rect, frame));
                path.Add(keyframe);
                area = keyframe.Rect;
                since = frame.Time;
                continue;
            }

            // Frames are skipped until Every seconds have passed since the last look or restart.
            // An Every of zero or less looks at every frame.
            if (each > 0 && Math.Abs(frame.Time - since) < each - 1e-6)
                continue;

            since = frame.Time;
            var (found, seen) = tracker.Next(frame);
            var box = ToFractions(found, frame);

            if (!seen)
            {
                // Only the first unseen frame of a gap sets the start of the lost span.
                unseen ??= frame.Time;
            }
            else if (unseen is { } stopped)
            {
                lost.Add(Span(stopped, frame.Time));
                unseen = null;
                // On regaining the target, the last area is held until 1 ms before this frame, so
                // the path jumps rather than sliding across the gap.
                path.Add(BlurBox.At(frame.Time - direction * 0.001, area));
            }

            // The area also follows whatever the tracker returns while unseen.
            area = box;
            path.Add(BlurBox.At(frame.Time, box));

            var reached = Math.Clamp(Math.Abs(frame.Time - anchor.Time) / distance, 0, 1);
            // Progress is reported only in steps of at least 0.5%.
            if (reached - reported >= 0.005)
            {
                reported = reached;
                progress(reached);
            }
        }

        // A gap still open at the end runs to the limit.
        if (unseen is { } open)
            lost.Add(Span(open, limit));
        // The path is extended to the limit with the last area, unless its last box already
        // reaches the limit.
        if (last is null || (limit - path[^1].Time) * direction > 1e-6)
            path.Add(BlurBox.At(limit, area));

        return new(path, lost);
    }

    /// <summary>
    /// A video of the recording, decoded and downsampled once, walked to produce the path. A window takes its path from the log instead — see
    /// <see cref="TrackWindow"/>.
    /// </summary>
    public static TrackResult Run(string folder, Project project, BlurRegion region, IProgress<double>? progress = null,
                                  CancellationToken cancel = default)
    {
        // A region with no Follow cannot be tracked.
        var follow = region.Follow ?? throw new ArgumentException("The region follows nothing.", nameof(region));

        switch (follow.Target)
        {
            case BlurTarget.Window:
                // A missing log becomes a FollowUnavailableException for windows.
                return TrackWindow(ProjectStore.LoadWindows(folder) ?? throw new FollowUnavailableException(BlurTarget.Window), follow, region.Start, region.End);

            case BlurTarget.Face:
                // One detector is shared by both passes' trackers.
                var finder = WindowsFaceFinder.Create() ?? throw new FollowUnavailableException(BlurTarget.Face);
                using (var frames = new VideoGreyFrames(ProjectStore.VideoPath(folder), FaceSide))
                    return Track(frames, () => new FaceTracker(finder), follow, region.Start, region.End, progress, cancel);

            default:
                using (var frames = new VideoGreyFrames(ProjectStore.VideoPath(folder), AreaSide(project.PixelSize, follow.Anchor.Rect)))
                    return Track(frames, () => new AreaTracker(), follow, region.Start, region.End, progress, cancel);
        }
    }

    /// <summary>One frame, every face in it, as fractions of the frame. Null without the detector; empty where there are none.</summary>
    public static IReadOnlyList<RectD>? FacesAt(string videoPath, double time)
    {
        var finder = WindowsFaceFinder.Create();
        if (finder is null)
            return null;

        using var frames = new VideoGreyFrames(videoPath, FaceSide);
        // The result is null without a detector, and empty when no frame decodes at that time.
        var frame = frames.Forward(time, time, CancellationToken.None).FirstOrDefault();
        return frame is null ? [] : [..finder.Find(frame).Select(f => ToFractions(f, frame))];
    }

    /// <summary>
    /// Endpoints are ordered because the backward pass opens a gap at the later time.
    /// </summary>
    private static LostSpan Span(double a, double b) => new(Math.Min(a, b), Math.Max(a, b));

    /// <summary>
    /// Expects spans sorted by start, and joins any that overlap or touch. Example: [1,2], [2,3],
    /// [5,6] becomes [1,3], [5,6].
    /// </summary>
    private static List<LostSpan> Merged(List<LostSpan> spans)
    {
        var merged = new List<LostSpan>();
        foreach (var span in spans)
        {
            if (merged.Count > 0 && span.Start <= merged[^1].End + 1e-6)
            {
                merged[^1] = merged[^1] with { End = Math.Max(merged[^1].End, span.End) };
                continue;
            }
            merged.Add(span);
        }
        return merged;
    }

    private static RectD ToPixels(RectD fractions, GreyFrame frame) =>
        new(fractions.X * frame.Width, fractions.Y * frame.Height, fractions.Width * frame.Width, fractions.Height * frame.Height);

    private static RectD ToFractions(RectD pixels, GreyFrame frame) =>
        new(pixels.X / frame.Width, pixels.Y / frame.Height, pixels.Width / frame.Width, pixels.Height / frame.Height);
}
