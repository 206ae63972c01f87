/*
 * Holds the editor's small dialogs and the still-frame canvases used to mark areas on a recording.
 * NameDialog and CaptionEditorDialog put their controls into the EditorDialog body and footer and
 * are shown through ShowOver, so in an offscreen check they return without waiting for input.
 * FrameCanvas fits a still into its bounds and turns mouse presses, moves and releases into Press,
 * Drag and Release calls. Each call receives the fitted image rectangle, and Changed is raised
 * after each one. HideAreaCanvas implements those calls to keep Region, a rectangle in 0..1 image
 * coordinates, in step with drawing, moving or corner-resizing.
 */
namespace TorveTra.Editor;

using System;
using System.Linq;
using System.Runtime.InteropServices;
using TorveTra.Foundation;
using TorveTra.Model;
using TorveTra.Resources;
using Microsoft.Win32;
using WpfColor = System.Windows.Media.Color;
using WpfPoint = System.Windows.Point;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using Rect = System.Windows.Rect;
using Strings = TorveTra.Resources.Strings;

// A name field with a confirm button that stays off until the name isn't empty.
internal sealed class NameDialog : EditorDialog {
    private readonly System.Windows.Controls.TextBox _name;

    /// <summary>
    /// The confirm button starts disabled and is re-enabled on each text change only when the
    /// trimmed text has characters, so whitespace alone never enables it.
    /// </summary>
    internal NameDialog(string title, string note, string label, string action) : base(title, 440) {
        Hint(note);
        Body.Children.Add(new System.Windows.Controls.TextBlock {Text = label});
        System.Windows.Automation.AutomationProperties.SetName(_name = new System.Windows.Controls.TextBox {
                Margin = new(0, 4, 0, 4)
            }, label);
        Body.Children.Add(_name);
        FooterButton(Strings.Common_Cancel, Close, false, true);
        System.Windows.Controls.Button save = FooterButton(action, Finish, true);
        save.IsEnabled = false;
        _name.TextChanged += (_, _) => save.IsEnabled = _name.Text.Trim().Length > 0;
        // Focus is requested on Loaded, once the box is part of the shown window.
        Loaded += (_, _) => _name.Focus();
    }

    /// <summary>
    /// Trimmed, so "  Intro " is returned as "Intro".
    /// </summary>
    public string Entered => _name.Text.Trim();

    public static string? Ask(System.Windows.Window owner, string title, string note, string label,
        string action) {
        NameDialog dialog = new(title, note, label, action);
        // Yields null when the dialog is cancelled, when ShowOver returns false in an offscreen
        // check, or when the trimmed name is empty; otherwise yields the trimmed name.
        return dialog.ShowOver(owner) && dialog.Entered.Length > 0 ? dialog.Entered : null;
    }
}

// Every caption in the project in one list: jump to it, edit its text or remove it.
internal sealed class CaptionEditorDialog : EditorDialog {
    private readonly EditorModel _model;
    private readonly System.Windows.Controls.StackPanel _rows = new();

    internal CaptionEditorDialog(EditorModel model) : base(Strings.Inspector_EditCaptionsTitle, 640) {
        _model = model;
        Hint(Strings.Inspector_EditCaptionsHint);
        System.Windows.Controls.ScrollViewer scroll = new() {
                Content = _rows,
                MaxHeight = 440,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled
            };
        Body.Children.Add(scroll);
        // Rows are built once, ordered by start time; later text edits change the model, and only
        // removal changes which rows are shown.
        foreach (TorveTra.Model.CaptionCue cue in model.Style.Captions.OrderBy(c => c.Start)) {
            _rows.Children.Add(Row(cue));
        }

        FooterButton(Strings.Dialog_Done, Finish, true, true);
    }

    /// <summary>
    /// Builds one three-column row: a fixed 72-unit time button, a star-sized text box and an
    /// auto-sized remove button. Each handler captures this cue's Id and this row, so it acts on
    /// that caption however the list changes after other rows are removed.
    /// </summary>
    private System.Windows.Controls.Grid Row(TorveTra.Model.CaptionCue cue) {
        System.Windows.Controls.Grid row = new() { Margin = new(0, 2, 4, 2) };
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition {Width = new(72)});
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition {Width = new(1, System.Windows.GridUnitType.Star)});
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition {Width = System.Windows.GridLength.Auto});
        System.Windows.Controls.TextBlock time = new() {
                Text = EditorWindow.TimeText(cue.Start), VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
        // Tabular digits give times in different rows equal widths, so the column lines up.
        System.Windows.Documents.Typography.SetNumeralAlignment(time, System.Windows.FontNumeralAlignment.Tabular);
        time.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,
            "AccentTextFillColorPrimaryBrush");
        // The time seeks to the caption.
        System.Windows.Controls.Button seek = new() {
                Content = time,
                Style = InspectorPanel.PlainButton,
                Cursor = System.Windows.Input.Cursors.Hand,
                Padding = new(4, 2, 4, 2),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                ToolTip = Strings.Inspector_GoToCaption
            };
        System.Windows.Automation.AutomationProperties.SetName(seek, Strings.Inspector_GoToCaption + " " + time.Text);
        // Seeks 0.05 past the cue's start, so a cue starting at 12.0 shows the moment 12.05.
        seek.Click += (_, _) => EditorCommands.ShowMoment(_model, cue.Start + 0.05);
        System.Windows.Controls.TextBox text = new() {
                Text = cue.Text, VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
        System.Windows.Automation.AutomationProperties.SetName(text, Strings.Inspector_Caption);
        // Runs on every keystroke; the last argument is "caption-" followed by this cue's Id, so
        // each caption passes its own value.
        text.TextChanged += (_, _) =>
            EditorCommands.UpdateCaption(_model, cue.Id, text.Text, "caption-" + cue.Id);
        System.Windows.Controls.Button remove = new() {
                Content = "\uE74D", ToolTip = Strings.Inspector_Remove, Width = 32, Height = 30, Margin = new(4, 0, 0, 0)
            };
        remove.SetResourceReference(StyleProperty, "GlyphButton");
        System.Windows.Automation.AutomationProperties.SetName(remove, Strings.Inspector_Remove);
        // Removes the caption from the model first, then drops just this row, so the list matches
        // without being rebuilt.
        remove.Click += (_, _) => {
            EditorCommands.RemoveCaption(_model, cue.Id);
            _rows.Children.Remove(row);
        };
        System.Windows.Controls.Grid.SetColumn(text, 1);
        System.Windows.Controls.Grid.SetColumn(remove, 2);
        row.Children.Add(seek);
        row.Children.Add(text);
        row.Children.Add(remove);
        return row;
    }

    public static void Run(EditorModel model, System.Windows.Window owner) {
        new CaptionEditorDialog(model).ShowOver(owner);
    }
}

// A still of the recording fitted into the control, with an overlay that is
// drawn and dragged on top of it.
internal abstract class FrameCanvas : System.Windows.FrameworkElement {
    /// <summary>
    /// _loading starts true and is cleared by the first Frame assignment, even a null one; before
    /// that an empty canvas reads as still loading, after it as unreadable.
    /// </summary>
    private System.Windows.Media.Imaging.BitmapSource? _frame;
    private bool _loading = true;

    protected FrameCanvas() {
        Focusable = false;
        Cursor = System.Windows.Input.Cursors.Cross;
        MinHeight = 340;
    }

    public event System.Action? Changed;

    /// <summary>
    /// Used for fitting only while there is no frame with a positive pixel height.
    /// </summary>
    public double Aspect { get; set; } = 16.0 / 9.0;

    public System.Windows.Media.Imaging.BitmapSource? Frame {
        get => _frame;
        set {
            _frame = value;
            _loading = false;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Largest centred rectangle with the frame's aspect that fits the control. For an 800x600
    /// control and a 1920x1080 frame the aspect is 1.78, the fitted height is min(450, 600) = 450
    /// and the width 800, giving (0, 75, 800, 450).
    /// </summary>
    protected Rect ImageRect {
        get {
            double aspect = _frame is {PixelHeight: > 0} frame
                ? (double) frame.PixelWidth / frame.PixelHeight
                : Aspect;
            double width = ActualWidth;
            double height = ActualHeight;
            double fittedHeight = Math.Min(width / aspect, height);
            double fittedWidth = fittedHeight * aspect;
            return new((width - fittedWidth) / 2, (height - fittedHeight) / 2, fittedWidth, fittedHeight);
        }
    }

    /// <summary>
    /// Falls back to a fixed blue when the theme resource is not found.
    /// </summary>
    protected System.Windows.Media.Brush Accent =>
        TryFindResource("AccentFillColorDefaultBrush") as System.Windows.Media.Brush ??
        System.Windows.Media.Brushes.DodgerBlue;

    protected abstract void DrawOverlay(System.Windows.Media.DrawingContext dc, Rect image);

    protected abstract void Press(WpfPoint point, Rect image);

    protected abstract void Drag(WpfPoint point, Rect image);

    protected virtual void Release() {
    }

    protected virtual System.Windows.Input.Cursor CursorAt(WpfPoint point, Rect image) {
        return System.Windows.Input.Cursors.Cross;
    }

    /// <summary>
    /// Maps 0..1 image coordinates to control coordinates; (0.5, 0.5) is the centre of the fitted
    /// image.
    /// </summary>
    protected static WpfPoint View(Rect image, double x, double y) {
        return new(image.X + x * image.Width, image.Y + y * image.Height);
    }

    /// <summary>
    /// Inverse of View, clamped into 0..1 so points outside the image land on its edge; the
    /// Math.Max with 1 avoids dividing by zero before layout gives the image a size.
    /// </summary>
    protected static FocusPoint Normalized(Rect image, WpfPoint point) {
        return new(Math.Clamp((point.X - image.X) / Math.Max(image.Width, 1), 0, 1),
            Math.Clamp((point.Y - image.Y) / Math.Max(image.Height, 1), 0, 1));
    }

    protected static void Handle(System.Windows.Media.DrawingContext dc, WpfPoint at,
        System.Windows.Media.Brush accent) {
        dc.DrawEllipse(System.Windows.Media.Brushes.White, new System.Windows.Media.Pen(accent, 2), at, 6, 6);
    }

    protected override void OnRender(System.Windows.Media.DrawingContext dc) {
        Rect bounds = new(0, 0, ActualWidth, ActualHeight);
        // Everything, the overlay included, is clipped to the control's rounded bounds until the
        // matching Pop at the end.
        dc.PushClip(new System.Windows.Media.RectangleGeometry(bounds, 8, 8));
        // The dark backdrop shows in the bars left around the fitted image.
        dc.DrawRectangle(new System.Windows.Media.SolidColorBrush(WpfColor.FromArgb(0xD9, 0, 0, 0)), null, bounds);
        Rect image = ImageRect;
        if (_frame != null) {
            dc.DrawImage(_frame, image);
        } else {
            System.Windows.Media.FormattedText text = new(
                _loading ? Strings.Inspector_ReadingRecording : Strings.Inspector_RecordingUnreadable,
                System.Globalization.CultureInfo.CurrentUICulture,
                System.Windows.FlowDirection.LeftToRight,
                new System.Windows.Media.Typeface("Segoe UI Variable Text, Segoe UI"),
                13,
                System.Windows.Media.Brushes.White,
                System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(text, new WpfPoint((ActualWidth - text.Width) / 2, (ActualHeight - text.Height) / 2));
        }

        // The overlay is drawn even without a frame, over the rectangle fitted from Aspect.
        DrawOverlay(dc, image);
        dc.Pop();
    }

    /// <summary>
    /// Replays a press, four evenly spaced drags at 1/4, 2/4, 3/4 and the full way, ending exactly
    /// at to, and a release, all without mouse capture, then raises Changed once.
    /// </summary>
    internal void DragForCheck(WpfPoint from, WpfPoint to) {
        Rect image = ImageRect;
        Press(from, image);
        for (int step = 1; step <= 4; step++) {
            Drag(from + (to - from) * (step / 4.0), image);
        }

        Release();
        InvalidateVisual();
        Changed?.Invoke();
    }

    protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e) {
        base.OnMouseLeftButtonDown(e);
        // Capture keeps move and up events coming here while the pointer is outside the control,
        // so a drag can run past its edge.
        CaptureMouse();
        Press(e.GetPosition(this), ImageRect);
        InvalidateVisual();
        Changed?.Invoke();
        e.Handled = true;
    }

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e) {
        base.OnMouseMove(e);
        WpfPoint point = e.GetPosition(this);
        // Without capture no gesture is running, so a move only sets the cursor for what lies
        // under the pointer.
        if (!IsMouseCaptured) {
            Cursor = CursorAt(point, ImageRect);
            return;
        }

        Drag(point, ImageRect);
        InvalidateVisual();
        Changed?.Invoke();
    }

    protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e) {
        base.OnMouseLeftButtonUp(e);
        // An up with no captured press before it is ignored.
        if (!IsMouseCaptured) {
            return;
        }

        ReleaseMouseCapture();
        Release();
        InvalidateVisual();
        Changed?.Invoke();
    }

    protected override void OnLostMouseCapture(System.Windows.Input.MouseEventArgs e) {
        base.OnLostMouseCapture(e);
        // Ends the gesture however capture is lost, so Drag is not left acting in a stale mode.
        Release();
    }
}

// A still of the clip with the rectangle of the area to blur on it, which is
// drawn, moved by its inside or resized by its corners.
internal sealed class HideAreaCanvas : FrameCanvas {
    private enum Mode {
        Draw,
        Move,
        Resize
    }

    /// <summary>
    /// Null between gestures; Drag does nothing while it is null.
    /// </summary>
    private Mode? _mode;
    /// <summary>
    /// Its meaning depends on the mode. In Draw it is the press point, and in Resize the corner
    /// opposite the one grabbed, both in 0..1 image coordinates. In Move it is the pointer's offset
    /// from the region's top-left.
    /// </summary>
    private FocusPoint _anchor;

    public HideAreaCanvas() {
    }

    public BlurRegion Region { get; set; } = new();

    private static Rect AreaIn(BlurRegion region, Rect image) {
        return new(image.X + region.X * image.Width, image.Y + region.Y * image.Height,
            region.Width * image.Width, region.Height * image.Height);
    }

    /// <summary>
    /// The order matters: indices 0 and 3, and 1 and 2, are diagonal pairs, which Press and
    /// CursorAt rely on.
    /// </summary>
    private static WpfPoint[] Corners(Rect r) {
        return [r.TopLeft, r.TopRight, r.BottomLeft, r.BottomRight];
    }

    protected override void DrawOverlay(System.Windows.Media.DrawingContext dc, Rect image) {
        Rect area = AreaIn(Region, image);
        System.Windows.Media.Brush accent = Accent;
        // A dimmed clone is used as the fill so the accent brush itself keeps full opacity for the
        // outline and handles.
        System.Windows.Media.Brush fill = accent.Clone();
        fill.Opacity = 0.25;
        dc.DrawRoundedRectangle(fill,
            new System.Windows.Media.Pen(accent, 2) {DashStyle = new System.Windows.Media.DashStyle([3, 2], 0)},
            area, 4, 4);
        foreach (WpfPoint point in Corners(area)) {
            Handle(dc, point, accent);
        }
    }

    /// <summary>
    /// Checks in order: a corner within 12 control units starts a resize, a point inside starts a
    /// move, anything else starts a new area. Grabbing the top-right corner (index 1) anchors the
    /// bottom-left (index 2), since 3 - 1 = 2.
    /// </summary>
    protected override void Press(WpfPoint point, Rect image) {
        Rect area = AreaIn(Region, image);
        WpfPoint[] corners = Corners(area);
        int nearest = Array.FindIndex(corners, c => (c - point).Length < 12);
        if (nearest >= 0) {
            _mode = Mode.Resize;
            _anchor = Normalized(image, corners[3 - nearest]);
            return;
        }

        if (area.Contains(point)) {
            _mode = Mode.Move;
            FocusPoint at = Normalized(image, point);
            _anchor = new(at.X - Region.X, at.Y - Region.Y);
            return;
        }

        _mode = Mode.Draw;
        _anchor = Normalized(image, point);
        // A new area starts empty at the press point, replacing the previous one.
        Region = Region with {X = _anchor.X, Y = _anchor.Y, Width = 0, Height = 0};
    }

    protected override void Drag(WpfPoint point, Rect image) {
        FocusPoint to = Normalized(image, point);
        switch (_mode) {
            // Draw and Resize share this path: the area is recomputed through BlurRegion.Spanning
            // from the fixed anchor and the current pointer.
            case Mode.Draw or Mode.Resize: {
                (double x, double y, double width, double height) =
                    BlurRegion.Spanning(new(_anchor.X, _anchor.Y), new(to.X, to.Y));
                Region = Region with {X = x, Y = y, Width = width, Height = height};
                break;
            }
            case Mode.Move:
                // The pointer is used unclamped here; the new top-left is clamped instead, so the
                // whole area stays inside the image. With Width 0.3 and a grab offset of 0.1, a
                // pointer at 0.95 gives 0.85, which is clamped to 0.7.
                Region = Region with {
                    X = Math.Clamp((point.X - image.X) / Math.Max(image.Width, 1) - _anchor.X, 0, 1 - Region.Width),
                    Y = Math.Clamp((point.Y - image.Y) / Math.Max(image.Height, 1) - _anchor.Y, 0, 1 - Region.Height)
                };
                break;
        }
    }

    protected override void Release() {
        _mode = null;
    }

    /// <summary>
    /// Uses the same hit test as Press, so the cursor shows what a press would do. Top-left and
    /// bottom-right show one diagonal resize cursor and the other two corners the opposite one.
    /// Inside the area shows a move cursor, and anywhere else a cross.
    /// </summary>
    protected override System.Windows.Input.Cursor CursorAt(WpfPoint point, Rect image) {
        Rect area = AreaIn(Region, image);
        int nearest = Array.FindIndex(Corners(area), c => (c - point).Length < 12);
        if (nearest is 0 or 3) {
            return System.Windows.Input.Cursors.SizeNWSE;
        }

        return nearest is 1 or 2 ? System.Windows.Input.Cursors.SizeNESW :
            area.Contains(point) ? System.Windows.Input.Cursors.SizeAll : System.Windows.Input.Cursors.Cross;
    }
}
