namespace TorveTra.Model;

/// <summary>
/// The part of a tall frame that the apps that play short videos leave clear of their own
/// buttons and text: less at the top, more at the bottom and the right.
/// </summary>
public static class SafeArea
{
    /// <summary>The clear part of a frame, in its pixels; null where the frame is not tall, which
    /// such apps show whole.</summary>
    public static RectD? Of(SizeD size)
    {
        if (!(size.Height > size.Width * 1.2)) return null;
        return new(size.Width * 0.06, size.Height * 0.1, size.Width * 0.78, size.Height * 0.7);
    }
}
