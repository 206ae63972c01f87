using System.Threading.Tasks;
using TorveTra.Model;
using SkiaSharp;

namespace TorveTra.Guides;

// view.cs:2605-2650,4662-4694,6037,6049 — everything the guides pipeline reads that the app held in editor (sym/body/active/over/
// wholeAt/texAt/ocrAt/obj/ocr/vo/plans/Exporting/Theme/Msg), behind one interface. The export checks were all read-only
public interface IGuideVideo {
    EditList Edits { get; }                                // plans[planIdx]
    double Duration { get; }                               // vo.Duration
    double Intro { get; }                                  // vo.Intro
    double Playhead { get; }                               // vo.Playhead
    bool HasClicks { get; }                                // vo.Events.Clicks is not null
    void ShowInVideo(double time);                         // SeekVideo(time, 0, true, false)
    /// <summary>
    /// Same seek as ShowInVideo with its last two flags swapped; use this one for the high-quality
    /// scrub.
    /// </summary>
    void PreviewInVideo(double time);                      // SeekVideo(time, 0, false, true) — the high-quality scrub
    void RestoreSegment(double start);                     // if preview pinned another segment, return to this one
    /// <summary>
    /// Falls back to a static frame when no key frame is available; null means neither source could
    /// supply one.
    /// </summary>
    Task<SKBitmap?> FrameAsync(double time);               // vo.KeyFrameAsync(t, 300) ?? vo.StaticFrameAtAsync(t, 300)
    Task MakeStepsFromClicksAsync();                       // vo.MakeStepsFromClicksAsync()
}
public enum GuideTool { Select, Arrow, Highlight, Redact, Crop }    // :733
/// <summary>
/// Each format maps to its own file extension, so a new format also needs one.
/// </summary>
public enum GuideExportFormat { Pdf, Html, Markdown }                // import-ui.cs:900 picker; .pdf/.html/.md by when:1531,1601
