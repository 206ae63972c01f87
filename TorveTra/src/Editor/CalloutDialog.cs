/*
 * Hosts a CalloutCanvas in a dialog so one callout can be positioned on a raw frame at the model's
 * current source time. Run and RunNew pause playback, build the dialog and show it over the owner
 * window. Done writes the result back to the model: a new callout is added, normalised against the
 * project duration, and then selected. For an existing callout only A and B are copied onto the
 * stored one. Cancel closes without touching the model.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TorveTra.Model;
using Res = TorveTra.Resources.Strings;

namespace TorveTra.Editor;

// Places and sizes a callout on top of a fresh raw frame.
internal sealed class CalloutDialog : EditorDialog
{
    private readonly CalloutCanvas _canvas = new();

    public Callout Callout => _canvas.Callout;

    // The hint shown for each kind of callout.
    public static string Hint(CalloutKind kind) => kind switch
    {
        CalloutKind.Rectangle or CalloutKind.Ellipse => Res.Inspector_CalloutHintArea,
        CalloutKind.Spotlight => Res.Inspector_CalloutHintSpotlight,
        CalloutKind.Arrow => Res.Inspector_CalloutHintArrow,
        CalloutKind.NumberBadge => Res.Inspector_CalloutHintNumber,
        _ => Res.Inspector_CalloutHintNote
    };

    internal CalloutDialog(EditorModel model, Callout callout, bool isNew = false) : base(Res.Inspector_PlaceCalloutTitle, 800)
    {
        _canvas.Callout = callout;
        // Height is floored at 1 so a zero-height project cannot divide by zero.
        _canvas.Aspect = model.Project.PixelSize.Width / Math.Max(model.Project.PixelSize.Height, 1);
        Hint(Hint(callout.Kind));
        Body.Children.Add(_canvas);
        FooterButton(Res.Common_Cancel, Close, false, true);
        FooterButton(Res.Dialog_Done, () =>
        {
            var placed = _canvas.Callout;
            if (isNew)
            {
                // The canvas edits a copy, so nothing reaches the model until Done is pressed.
                model.Change(style => style.Callouts.Add(placed.Normalized(model.Project.Duration)));
                EditorCommands.SelectCallout(model, placed.Id);
            }
            else
                EditorCommands.EditCallout(model, callout.Id, c => c with { A = placed.A, B = placed.B });
            Finish();
        }, isDefault: true);

        // The frame is fetched once the window has loaded, so the canvas starts without a frame
        // until the await completes.
        Loaded += async (_, _) => _canvas.Frame = await EditorCommands.RawFrameAsync(model, model.SourceTime, 1600);
    }

    // Opens the dialog for an existing callout, pausing playback first.
    public static void Run(EditorModel model, Window owner, Guid id)
    {
        var callout = model.Style.Callouts.FirstOrDefault(c => c.Id == id);
        // An unknown id opens nothing and leaves playback as it is.
        if (callout == null) return;
        if (model.IsPlaying) model.TogglePlayback();
        new CalloutDialog(model, callout).ShowOver(owner);
    }

    // Opens the dialog for a new callout of the given kind at the current time.
    public static void RunNew(EditorModel model, Window owner, CalloutKind kind)
    {
        if (model.IsPlaying) model.TogglePlayback();
        var callout = Callout.New(kind, model.SourceTime, model.Project.Duration, EditorCommands.NextCalloutNumber(model));
        new CalloutDialog(model, callout, isNew: true).ShowOver(owner);
    }
}
