using TorveTra.Model;

namespace TorveTra.Media.Tracking;

// :1379 IsTargetTracker. Stateful: construct per subject.
public interface ITargetTracker
{
    double Every { get; }

    /// <summary>
    /// Must precede Next; seeds the stateful tracker with the subject's normalized box.
    /// </summary>
    void Start(GreyFrame frame, RectD box);

    // :1382-1386 UpdateAndGetPosition. Box is normalized, UNCLAMPED — render clamps.
    (RectD Box, bool Held) Next(GreyFrame frame);
}
