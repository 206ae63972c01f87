using TorveTra.Model;
using TorveTra.Projects;

namespace TorveTra.Audio;

/// <summary>Where the click and typing sounds play in the edited video.</summary>
public static class SoundPlanner
{
    /// <summary>Twelve variants of each sound go round, so a long recording caches few sounds, and a
    /// set of two, three or four recordings plays each of them once a round.</summary>
    const int Variants = 12;

    /// <summary>The clicks and keys of the log that the edited video keeps, at their times in it, in time
    /// order. Cut stretches and fast runs, which play no sound, keep none.</summary>
    public static List<(double Time, SoundKind Kind)> Events(PointerLog log, EditMap edits, bool clicks, bool typing)
    {
        var events = new List<(double Time, SoundKind Kind)>();
        if (clicks) events.AddRange(log.Clicks.Select(c => (c.Time, SoundKind.Click)));
        if (typing) events.AddRange(log.Keys.Select(k => (k.Time, k.Kind == KeyKind.Space ? SoundKind.Space : SoundKind.Key)));
        return [.. events.Where(e => edits.Ranges.Any(r => e.Time >= r.Start && e.Time < r.End && !r.IsFast))
            .Select(e => (edits.OutputTime(e.Time), e.Kind)).OrderBy(e => e.Item1)];
    }

    /// <summary>The sounds the events play, in time order: each kind's sounds are numbered in turn, so a
    /// run of them varies.</summary>
    public static IEnumerable<(double Time, SoundKind Kind, int Variant)> Playing(IEnumerable<(double Time, SoundKind Kind)> events)
    {
        var counts = new Dictionary<SoundKind, int>();
        foreach (var (time, kind) in events.OrderBy(e => e.Time))
        {
            int count = counts.GetValueOrDefault(kind);
            counts[kind] = count + 1;
            yield return (time, kind, count % Variants);
        }
    }
}
