namespace TorveTra.Guides;

/// <summary>Copying and reordering a guide's steps.</summary>
public static class GuideSteps
{
    /// <summary>Puts a copy of the step after it and returns the copy's id, or null when there is no such step.</summary>
    public static Guid? Duplicating(List<GuideStep> steps, Guid id)
    {
        int index = steps.FindIndex(step => step.Id == id);
        if (index < 0) return null;
        // The marks are records that are never changed in place, so the copy can share them.
        GuideStep copy = steps[index] with { Id = Guid.NewGuid(), Annotations = [.. steps[index].Annotations] };
        steps.Insert(index + 1, copy);
        return copy.Id;
    }

    /// <summary>The steps with those at <paramref name="offsets"/> moved, in their order, to stand
    /// before the step now at <paramref name="destination"/> (or at the end when it is the count).</summary>
    public static List<GuideStep> Moving(List<GuideStep> steps, List<int> offsets, int destination)
    {
        List<int> moving = [.. offsets.Distinct().Order()];
        List<GuideStep> kept = [.. steps.Where((_, index) => !moving.Contains(index))];
        // The destination counts the moved steps before it, which are no longer there.
        int at = Math.Clamp(destination - moving.Count(index => index < destination), 0, kept.Count);
        kept.InsertRange(at, moving.Select(index => steps[index]));
        return kept;
    }

    /// <summary>The steps with one moved <paramref name="offset"/> places, up when negative, no further than either end.</summary>
    public static List<GuideStep> Moving(List<GuideStep> steps, Guid id, int offset)
    {
        int from = steps.FindIndex(step => step.Id == id);
        if (from < 0) return steps;
        int to = Math.Clamp(from + offset, 0, steps.Count - 1);
        return Moving(steps, [from], to > from ? to + 1 : to);
    }
}
