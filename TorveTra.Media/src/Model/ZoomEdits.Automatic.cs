namespace TorveTra.Model;

public static partial class ZoomEdits
{
    /// <summary>
    /// The zooms the clicks make, as zooms the editor can change: each keeps its segment's time
    /// and follows the action. The id comes from the start, so the same zoom has the same id
    /// each time it is read.
    /// </summary>
    public static List<ZoomEdit> Automatic(IEnumerable<ZoomSegment> segments)
        => [.. segments.Select(s => new ZoomEdit
        {
            Id = new Guid([.. BitConverter.GetBytes(s.ZoomInStart), .. BitConverter.GetBytes(s.ZoomOutEnd)]),
            Start = s.ZoomInStart,
            End = s.ZoomOutEnd,
        })];
}
