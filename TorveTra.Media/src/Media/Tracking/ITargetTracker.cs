using TorveTra.Model;

namespace TorveTra.Media.Tracking;

// Stateful: construct per subject.
public interface ITargetTracker
{
    double Every { get; }

    /// <summary>
    /// Must precede Next; seeds the stateful tracker with the subject's box in frame pixels.
    /// </summary>
    void Start(GreyFrame frame, RectD box);

    // Box is in frame pixels, UNCLAMPED — render clamps. Seen is false while the subject is lost.
    (RectD Box, bool Seen) Next(GreyFrame frame);
}
