using TorveTra.Model;
using TorveTra.Projects;

namespace TorveTra.Guides;

/// <summary>Which clicks deserve a guide step: the repeat click of a double-click is
/// not a step, and a click on a moment that already has one is not another.</summary>
public static class GuideVideoSteps
{
    /// <summary>The widest gap that still reads as one double-click.</summary>
    public const double DoubleClickTime = 0.4;

    /// <summary>And how far apart those clicks may be while doing it, in points.
    /// Only its first click becomes a step.</summary>
    public const double DoubleClickDistance = 8;

    /// <summary>Two moments this close are one beat: one step, not two.</summary>
    public const double SameMoment = 0.3;

    /// <summary>How far ahead of a click its guide begins.</summary>
    public const double FrameLead = 0.05;

    /// <summary>Which clicks get a guide step: at most one per moment, in time order,
    /// only those inside the kept edit, and one per double-click.</summary>
    public static List<Click> Clicks(IEnumerable<Click> clicks, EditMap edits, SizeD points,
        IEnumerable<double> existing)
    {
        // A click outside the kept edit gets no guide.
        // A double-click in one place is one step, and its first click names what it names.
        var kept = new List<Click>();
        // OrderBy is stable, so clicks at equal times keep their given order.
        foreach (var click in clicks.OrderBy(c => c.Time))
        {
            if (!edits.Contains(click.Time))
                continue;
            if (kept.Count > 0)
            {
                var last = kept[^1];
                // Compared with the last kept click, not the last raw one, so a third quick click
                // near a dropped repeat is measured against the first. X and Y are scaled by the
                // size in points: 0.01 across 800 points is 8, which is not under 8, so that click
                // stays.
                if (click.Time - last.Time < DoubleClickTime
                    && Math.Sqrt(Math.Pow((click.X - last.X) * points.Width, 2)
                        + Math.Pow((click.Y - last.Y) * points.Height, 2)) < DoubleClickDistance)
                    continue;
            }
            kept.Add(click);
        }
        var taken = existing.ToList();
        // This runs after the double-click pass, so a dropped repeat never frees a step.
        kept.RemoveAll(click => taken.Any(time => Math.Abs(time - click.Time) < SameMoment));
        return kept;
    }
}
