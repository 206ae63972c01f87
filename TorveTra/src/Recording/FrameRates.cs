namespace TorveTra.Recording;

/// <summary>Which of the frame rates a display offers a recording of it is made at.</summary>
public static class FrameRates
{
    /// <summary>The rate a recording is made at where nothing else is set, or the offered rate nearest it.</summary>
    private const int Aim = 60;

    /// <summary>
    /// The offered rate nearest <paramref name="rate"/>, the lower of two as near; the rate as it is
    /// when none is offered.
    /// </summary>
    public static int Clamp(int rate, List<int> offered)
        => offered.Count == 0 ? rate : offered.OrderBy(r => Math.Abs(r - rate)).ThenBy(r => r).First();

    /// <summary>The rate a display records at until one is chosen for it.</summary>
    public static int Preferred(List<int> offered) => Clamp(Aim, offered);
}
