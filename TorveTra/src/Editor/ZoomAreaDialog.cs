using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TorveTra.Media;
using TorveTra.Model;
using Res = TorveTra.Resources.Strings;

namespace TorveTra.Editor;

// Sets where a zoom looks, on a fresh raw frame of its moment with its area drawn over it.
internal sealed class ZoomAreaDialog : EditorDialog
{
    private readonly ZoomCanvas _canvas = new();

    public FocusPoint ChosenFocus => _canvas.Target;

    internal ZoomAreaDialog(EditorModel model, ZoomEdit zoom) : base(Res.Inspector_ZoomAreaTitle, 800)
    {
        // The scale is fixed when the dialog opens, so dragging changes only where the area sits,
        // not its size.
        double scale = EditorCommands.ZoomScale(model, zoom);
        _canvas.Target = EditorCommands.ZoomFocus(model, zoom);
        _canvas.ViewFor = focus => EditorCommands.ZoomView(model, focus, scale);
        // Height of at least 1 guards against dividing by zero.
        _canvas.Aspect = model.Project.PixelSize.Width / Math.Max(model.Project.PixelSize.Height, 1);
        Hint(Res.Inspector_ZoomAreaHint);
        Body.Children.Add(_canvas);

        FooterButton(Res.Common_Cancel, Close, false, true);
        FooterButton(Res.Dialog_Done, () =>
        {
            var focus = _canvas.Target;
            // Only the focus is written back. Other fields of the zoom are kept.
            EditorCommands.EditZoom(model, zoom.Id, z => z with { Focus = focus });
            Finish();
        }, isDefault: true);

        // The current time when the zoom covers it, otherwise the zoom's own moment.
        double time = zoom.Contains(model.SourceTime) ? model.SourceTime : EditorCommands.ZoomMoment(model, zoom);
        // The time is taken when the dialog is built, so a later change of SourceTime does not
        // move the frame.
        Loaded += async (_, _) => _canvas.Frame = await EditorCommands.RawFrameAsync(model, time, 1600);
    }

    // Opens the dialog for an existing zoom, pausing playback first.
    public static void Run(EditorModel model, Window owner, Guid id)
    {
        var zoom = model.ZoomItems.FirstOrDefault(z => z.Id == id);
        // An unknown Id opens nothing.
        if (zoom == null) return;
        // Paused first so the frame and SourceTime stay put while the dialog is open.
        if (model.IsPlaying) model.TogglePlayback();
        new ZoomAreaDialog(model, zoom).ShowOver(owner);
    }
}
