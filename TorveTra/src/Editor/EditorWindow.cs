using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SkiaSharp;
using TorveTra.Foundation;
using TorveTra.GuideEditor;
using TorveTra.Model;
using TorveTra.Resources;

namespace TorveTra.Editor;

/// <summary>
/// The editor of one project. The video tab holds the preview with the inspector beside it, the
/// playback, cut and shape controls under it and the timeline at the bottom; the guide tab holds
/// the project's guide. The bar above undoes, redoes and exports; the foot shows the notes, a save
/// that failed and the export under way.
/// </summary>
public sealed class EditorWindow : Window
{
    /// <summary>The speeds a part of the video can be played at.</summary>
    private static readonly double[] s_speeds = [0.5, 1, 1.5, 2, 4];
    /// <summary>The cut transitions' names, in the enum's order.</summary>
    private static string[] TransitionNames =>
    [
        Strings.Transition_Cut, Strings.Transition_Crossfade, Strings.Transition_Slide, Strings.Transition_ZoomBlur, Strings.Transition_Wipe,
        Strings.Transition_Iris, Strings.Transition_Blinds, Strings.Transition_Spin, Strings.Transition_Shatter, Strings.Transition_Glitch,
    ];

    private readonly EditorModel _model;
    private readonly TabControl _tabs = new() { BorderThickness = new(0), Background = Brushes.Transparent };
    private readonly TabItem _guideTab = new() { Header = Strings.Editor_TabGuide };
    private readonly Border _previewHost = new() { Background = Brushes.Black, ClipToBounds = true };
    private readonly Image _preview = new() { Stretch = Stretch.Fill, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly EditorTimeline _timeline;
    private readonly StackPanel _pausesHost = new();
    private PausesPanel? _pauses;
    private readonly Button _undo, _redo, _play, _split, _cut, _export, _exportAs, _gif, _subtitles, _chapters, _cancel;
    private readonly ComboBox _speed = new() { MinWidth = 70, Margin = new(4, 0, 0, 0) };
    private readonly ComboBox _shape = new() { MinWidth = 90, Margin = new(4, 0, 0, 0) };
    private readonly ComboBox _transition = new() { MinWidth = 90, Margin = new(4, 0, 0, 0) };
    private readonly CheckBox _intro = new() { Content = Strings.Editor_Intro, Margin = new(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly CheckBox _outro = new() { Content = Strings.Editor_Outro, Margin = new(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly Dictionary<FrameShape, CheckBox> _versions = [];
    private readonly ToggleButton _pausesButton = new() { Content = Strings.Pauses_Title, Padding = new(10, 4, 10, 4), Margin = new(12, 0, 0, 0) };
    private readonly TextBlock _time = new() { MinWidth = 120, Margin = new(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _exportText = new() { Margin = new(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _note = new() { Margin = new(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _saveError = new() { Margin = new(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly ProgressBar _progress = new() { Width = 160, Height = 6, Maximum = 1, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>Set while the controls are brought up to date, so what that sets is not taken for a choice.</summary>
    private bool _refreshing;

    // The last frame the player drew, copied off its thread, and whether it still waits to be shown.
    private readonly object _frameLock = new();
    private byte[] _frame = [];
    private (int Width, int Height, int Stride) _frameSize;
    private bool _framePending;
    private WriteableBitmap? _bitmap;
    private (int Width, int Height) _previewSize;
    private bool _previewFailed;

    // Where a drag of the frame began: the mouse on the preview, and the frame's centre then.
    private Point _frameDragFrom;
    private FocusPoint _frameDragCenter;

    /// <summary>Opens the project in <paramref name="folder"/>, or brings its editor to the front when it is open already.</summary>
    public static void Open(string folder)
    {
        var window = AppWindows.OfType<EditorWindow>().FirstOrDefault(w => string.Equals(
            StorageLocations.DisplayPath(w._model.Folder), StorageLocations.DisplayPath(folder), StringComparison.OrdinalIgnoreCase));
        if (window is null)
        {
            EditorModel model;
            // A project whose files can't be read is not opened; the reason is shown instead.
            try { model = new EditorModel(folder); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                Log.Write(error);
                MessageDialog.Show(AppWindows.Latest, error.Message, null, MessageBoxImage.Warning);
                return;
            }
            window = new EditorWindow(model);
            window.Show();
        }
        AppWindows.Activate(window);
    }

    /// <summary>Whether quitting now would lose work: an edit the project file could not take, or an export under way.</summary>
    public bool IsDirty => _model.SaveError is not null || _model.ExportProgress is not null;

    /// <summary>The project this editor works on, for the editor's dialogs a check run shows.</summary>
    internal EditorModel Model => _model;

    /// <summary>A time or a length as the editor shows it: minutes, seconds and tenths, as 1:05.3, with the hours in front from an hour on.</summary>
    public static string TimeText(double seconds)
    {
        var time = TimeSpan.FromSeconds(Math.Round(Math.Max(seconds, 0), 1));
        return time.ToString(time.TotalHours >= 1 ? @"h\:mm\:ss\.f" : @"m\:ss\.f", CultureInfo.CurrentCulture);
    }

    private EditorWindow(EditorModel model)
    {
        _model = model;
        SetResourceReference(StyleProperty, typeof(Window));
        Title = model.Name;
        Width = 1280; Height = 820;
        MinWidth = 900; MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        UseLayoutRounding = true;
        if (AppWindows.Offscreen) AppWindows.PlaceOffscreen(this);
        AppWindows.Track(this);

        _undo = Glyph("\uE7A7", Strings.Editor_Undo, model.Undo);
        _redo = Glyph("\uE7A6", Strings.Editor_Redo, model.Redo);
        _export = Labelled(Strings.Editor_Export, () => Export(choose: false));
        _export.SetResourceReference(StyleProperty, "AccentButtonStyle");
        _exportAs = Labelled(Strings.Editor_ExportAs, () => Export(choose: true));
        _gif = Labelled(Strings.Editor_ExportGif, ExportGif);
        _subtitles = Labelled(Strings.Editor_ExportSubtitles, ExportSubtitles);
        _chapters = Labelled(Strings.Editor_CopyChapters, CopyChapters);
        _cancel = Labelled(Strings.Common_Cancel, model.CancelExport);
        _play = Glyph("\uE768", Strings.Editor_Play, model.TogglePlayback);
        _split = Labelled(Strings.Editor_Split, model.SplitAtPlayhead);
        _cut = Labelled(Strings.Editor_CutSegment, model.ToggleTargetSegment);
        var resetSpeeds = Labelled(Strings.Editor_ResetSpeeds, model.ResetSpeeds);
        var resetEdits = Labelled(Strings.Editor_ResetEdits, model.ResetEdits);
        var guideStep = Labelled(Strings.GuideEditor_StepFromPlayhead, () => _ = model.AddGuideStepAsync());
        _saveError.SetResourceReference(TextBlock.ForegroundProperty, "SystemFillColorCriticalBrush");
        _note.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        _exportText.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");

        foreach (var speed in s_speeds) _speed.Items.Add(speed.ToString("0.##", CultureInfo.CurrentCulture) + "×");
        _speed.SelectionChanged += (_, _) =>
        {
            if (!_refreshing && _speed.SelectedIndex >= 0) model.SetSpeed(s_speeds[_speed.SelectedIndex]);
        };
        AutomationProperties.SetName(_speed, Strings.Editor_Speed);
        _transition.ItemsSource = TransitionNames;
        _transition.SelectionChanged += (_, _) =>
        {
            if (!_refreshing && _transition.SelectedIndex >= 0) model.Change(s => s.Transition = (CutTransition)_transition.SelectedIndex);
        };
        AutomationProperties.SetName(_transition, Strings.Editor_Transition);
        var versions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(12, 0, 0, 0) };
        versions.Children.Add(Caption(Strings.Editor_Versions));
        foreach (var shape in Enum.GetValues<FrameShape>())
        {
            _shape.Items.Add(ShapeName(shape));
            var box = new CheckBox { Content = ShapeName(shape), Margin = new(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            // The last version can't be turned off, so the boxes are set again from the model after each click.
            box.Click += (_, _) => { model.SetVersion(shape, box.IsChecked == true); Refresh(); };
            _versions[shape] = box;
            versions.Children.Add(box);
        }
        _shape.SelectionChanged += (_, _) =>
        {
            if (!_refreshing && _shape.SelectedIndex >= 0) model.PreviewShape = Enum.GetValues<FrameShape>()[_shape.SelectedIndex];
        };
        AutomationProperties.SetName(_shape, Strings.Editor_PreviewShape);
        _intro.Click += (_, _) => model.ShowCard(CardRole.Introduction, _intro.IsChecked == true);
        _outro.Click += (_, _) => model.ShowCard(CardRole.Outro, _outro.IsChecked == true);
        _pausesButton.Click += (_, _) => TogglePauses();

        // The preview: the player's frames in the shape being previewed, fitted into the space it has.
        _previewHost.Child = _preview;
        _previewHost.SizeChanged += (_, _) => SizePreview();
        AutomationProperties.SetName(_preview, Strings.Editor_Preview);
        model.FrameReady += OnFrame;
        // Where the preview reframes the screen, dragging the picture moves the frame at the playhead.
        _preview.MouseLeftButtonDown += (_, e) =>
        {
            if (model.FramePath is null) return;
            model.Pause();
            model.BeginFrameDrag();
            _frameDragFrom = e.GetPosition(_preview);
            _frameDragCenter = model.FrameCenter(model.SourceTime);
            _preview.CaptureMouse();
        };
        _preview.MouseMove += (_, e) =>
        {
            if (!_preview.IsMouseCaptured || model.PreviewedFrameExtent is not { } shown) return;
            var at = e.GetPosition(_preview);
            // The picture follows the mouse, so the frame's centre goes the other way, by as much
            // of the screen as the frame shows at the playhead, zoom included.
            model.SetFrameAtPlayhead(new FocusPoint(
                _frameDragCenter.X - ((at.X - _frameDragFrom.X) / _preview.ActualWidth * shown.Width),
                _frameDragCenter.Y - ((at.Y - _frameDragFrom.Y) / _preview.ActualHeight * shown.Height)));
        };
        _preview.MouseLeftButtonUp += (_, _) => _preview.ReleaseMouseCapture();

        _timeline = new EditorTimeline(model);

        var controls = new WrapPanel { Margin = new(0, 8, 0, 8) };
        foreach (var part in new UIElement[] { _play, _time, _split, _cut, Caption(Strings.Editor_Speed), _speed, resetSpeeds, resetEdits,
                     Caption(Strings.Editor_Transition), _transition, Caption(Strings.Editor_PreviewShape), _shape, versions, _intro, _outro,
                     _pausesButton, guideStep })
            controls.Children.Add(part);
        var timeline = new Border { Child = _timeline, BorderThickness = new(1), CornerRadius = new(4), Margin = new(0, 0, 0, 8) };
        timeline.SetResourceReference(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        var side = new DockPanel();
        DockPanel.SetDock(_pausesHost, Dock.Top);
        side.Children.Add(_pausesHost);
        side.Children.Add(new InspectorPanel(model, this));

        var video = new Grid();
        video.ColumnDefinitions.Add(new ColumnDefinition());
        video.ColumnDefinitions.Add(new ColumnDefinition { Width = new(12) });
        video.ColumnDefinitions.Add(new ColumnDefinition { Width = new(320) });
        video.RowDefinitions.Add(new RowDefinition());
        video.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        video.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Place(video, _previewHost, 0, 0);
        Place(video, controls, 1, 0);
        Place(video, timeline, 2, 0);
        Grid.SetColumnSpan(timeline, 3);
        Place(video, side, 0, 2);
        Grid.SetRowSpan(side, 2);
        _tabs.Items.Add(new TabItem { Header = Strings.Editor_TabVideo, Content = video });
        _tabs.Items.Add(_guideTab);
        // Selection changes of the lists inside the tabs rise through here too; only the tabs' own count.
        _tabs.SelectionChanged += (_, e) =>
        {
            if (_refreshing || e.OriginalSource != _tabs) return;
            model.Tab = _tabs.SelectedIndex == 1 ? EditorTab.Guide : EditorTab.Video;
            Refresh();
        };

        var bar = new DockPanel { Margin = new(12, 8, 12, 4) };
        var history = Strip(_undo, _redo);
        DockPanel.SetDock(history, Dock.Left);
        bar.Children.Add(history);
        var exports = Strip(_export, _exportAs, _gif, _subtitles, _chapters);
        exports.HorizontalAlignment = HorizontalAlignment.Right;
        bar.Children.Add(exports);
        var foot = Strip(_progress, _cancel, _exportText, _note, _saveError);
        foot.Margin = new(12, 0, 12, 8);
        foot.MinHeight = 28;

        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        DockPanel.SetDock(foot, Dock.Bottom);
        root.Children.Add(bar);
        root.Children.Add(foot);
        root.Children.Add(_tabs);
        _tabs.Margin = new(12, 0, 12, 4);
        Content = root;

        model.PropertyChanged += (_, _) => Refresh();
        model.StyleChanged += Refresh;
        model.FollowProgress += (_, _) => Refresh();
        Closed += (_, _) =>
        {
            _pauses?.Close();
            model.FrameReady -= OnFrame;
            model.Dispose();
        };
        Refresh();
    }

    /// <summary>Brings every control in line with the model: what can be done, what is chosen, the time and the notes.</summary>
    private void Refresh()
    {
        _refreshing = true;
        var model = _model;
        var style = model.Style;
        _undo.IsEnabled = model.CanUndo;
        _redo.IsEnabled = model.CanRedo;
        _play.Content = model.IsPlaying ? "\uE769" : "\uE768";
        // A span being heard plays only to its end, which is then the end shown.
        _time.Text = TimeText(model.OutputTime) + " / " + TimeText(model.PreviewEnd ?? model.OutputDuration);
        _split.IsEnabled = model.CanSplit;
        var target = model.TargetSegment;
        _cut.IsEnabled = target is not null;
        _speed.IsEnabled = target is { IsRemoved: false };
        _speed.SelectedIndex = target is { } segment ? Array.IndexOf(s_speeds, segment.Speed) : -1;
        _shape.SelectedIndex = Array.IndexOf(Enum.GetValues<FrameShape>(), model.PreviewShape);
        _transition.SelectedIndex = (int)style.Transition;
        foreach (var (shape, box) in _versions) box.IsChecked = style.ResolvedVersions.Contains(shape);
        _intro.IsChecked = style.Intro.IsOn;
        _outro.IsChecked = style.Outro.IsOn;

        var exporting = model.ExportProgress is not null;
        _export.IsEnabled = _exportAs.IsEnabled = _gif.IsEnabled = !exporting;
        _subtitles.IsEnabled = style.Captions.Count > 0;
        _chapters.IsEnabled = style.Chapters.Count > 0;
        _progress.Visibility = _cancel.Visibility = exporting ? Visibility.Visible : Visibility.Collapsed;
        _progress.Value = model.ExportProgress ?? 0;
        _exportText.Text = exporting
            ? model.ExportingVersions > 1 ? string.Format(Strings.Editor_ExportingVersions, model.ExportingVersions) : Strings.Editor_Exporting
            : string.Join("  ", new[]
            {
                model.ExportedPaths.Count > 0 ? string.Format(Strings.Editor_Exported, string.Join(", ", model.ExportedPaths)) : null,
                model.ExportNote,
            }.OfType<string>());
        // Without a note of its own, a selected blur that lost what it follows says from where.
        _note.Text = model.Note ?? (model.SelectedItemId is { } id && model.Blur(id) is { } blur ? model.LostNote(blur) : null) ?? "";
        _saveError.Text = model.SaveError ?? "";

        _tabs.SelectedIndex = model.Tab == EditorTab.Guide ? 1 : 0;
        if (model.Tab == EditorTab.Guide && _guideTab.Content is null && model.GuideModel is { } guide)
            _guideTab.Content = new GuideEditorView(guide, this);
        _refreshing = false;
        SizePreview();
        _timeline.InvalidateVisual();
    }

    /// <summary>
    /// Fits the preview into its space in the shape being previewed, and has the player draw at
    /// that size in device pixels; the first time, the player starts.
    /// </summary>
    private void SizePreview()
    {
        var frame = _model.PreviewFrame;
        double room = _previewHost.ActualWidth, high = _previewHost.ActualHeight;
        if (_previewFailed || room < 2 || high < 2 || frame.Width <= 0 || frame.Height <= 0) return;
        var scale = Math.Min(room / frame.Width, high / frame.Height);
        _preview.Width = frame.Width * scale;
        _preview.Height = frame.Height * scale;
        var dpi = VisualTreeHelper.GetDpi(this);
        var size = ((int)Math.Round(_preview.Width * dpi.DpiScaleX), (int)Math.Round(_preview.Height * dpi.DpiScaleY));
        if (size == _previewSize) return;
        var started = _previewSize != default;
        _previewSize = size;
        if (started)
        {
            _model.ResizePreview(size.Item1, size.Item2);
            return;
        }
        try { _model.StartPreview(size.Item1, size.Item2); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException
                                           or COMException or SharpGen.Runtime.SharpGenException)
        {
            // The editor stays open on a recording it can't play: the edits can still be made.
            Log.Write(error);
            _previewFailed = true;
            _model.ShowNote(Strings.Inspector_RecordingUnreadable);
        }
    }

    /// <summary>
    /// Takes a frame on the player's thread. The player draws its next frame into the same
    /// bitmap, so the pixels are copied, and shown on the window's thread; frames that come while
    /// one waits replace it.
    /// </summary>
    private void OnFrame(SKBitmap bitmap, double time)
    {
        lock (_frameLock)
        {
            if (_frame.Length != bitmap.ByteCount) _frame = new byte[bitmap.ByteCount];
            Marshal.Copy(bitmap.GetPixels(), _frame, 0, _frame.Length);
            _frameSize = (bitmap.Width, bitmap.Height, bitmap.RowBytes);
            if (_framePending) return;
            _framePending = true;
        }
        Dispatcher.BeginInvoke(ShowFrame, DispatcherPriority.Render);
    }

    private void ShowFrame()
    {
        lock (_frameLock)
        {
            _framePending = false;
            var (width, height, stride) = _frameSize;
            if (_bitmap is null || _bitmap.PixelWidth != width || _bitmap.PixelHeight != height)
                _preview.Source = _bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Pbgra32, null);
            _bitmap.WritePixels(new Int32Rect(0, 0, width, height), _frame, stride, 0);
        }
    }

    /// <summary>Shows the pauses and filler words beside the preview, or takes them away.</summary>
    private void TogglePauses()
    {
        if (_pauses is { } open)
        {
            open.Close();
            return;
        }
        var panel = new PausesPanel(_model);
        panel.Closed += () =>
        {
            _pausesHost.Children.Remove(panel);
            _pauses = null;
            _pausesButton.IsChecked = false;
        };
        _pauses = panel;
        _pausesHost.Children.Add(panel);
        _pausesButton.IsChecked = true;
    }

    /// <summary>
    /// Exports the video: every version into the export folder (asked for when none is set), or,
    /// when <paramref name="choose"/>, the shape being previewed into a file chosen here.
    /// </summary>
    private async void Export(bool choose)
    {
        string target;
        if (choose)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = _model.ExportNameFor(_model.PreviewShape) + ".mp4",
                Filter = Strings.Editor_VideoFiles + "|*.mp4",
                InitialDirectory = Preferences.Shared.ExportFolder ?? "",
            };
            if (dialog.ShowDialog(this) != true) return;
            target = dialog.FileName;
        }
        else if ((Preferences.Shared.ExportFolder ?? ChooseFolder()) is { } folder) target = folder;
        else return;
        await Exporting(() => _model.ExportAsync(target, isFolder: !choose));
    }

    private async void ExportGif()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { FileName = _model.ExportName + ".gif", Filter = Strings.Editor_GifFiles + "|*.gif" };
        if (dialog.ShowDialog(this) == true) await Exporting(() => _model.ExportGifAsync(dialog.FileName));
    }

    /// <summary>Runs an export, and says so when it fails.</summary>
    private async Task Exporting(Func<Task> export)
    {
        try { await export(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException
                                           or COMException or SharpGen.Runtime.SharpGenException)
        {
            Log.Write(error);
            MessageDialog.Show(this, Strings.Editor_ExportFailed, error.Message, MessageBoxImage.Warning);
        }
    }

    /// <summary>Writes the captions as an .srt file into a folder chosen here.</summary>
    private void ExportSubtitles()
    {
        if (ChooseFolder() is not { } folder) return;
        try { _model.ShowNote(string.Format(Strings.Editor_Exported, _model.ExportCaptions(folder))); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Log.Write(error);
            MessageDialog.Show(this, Strings.Editor_ExportFailed, error.Message, MessageBoxImage.Warning);
        }
    }

    /// <summary>Copies the chapters as YouTube takes them; where they break YouTube's rules, the note says how.</summary>
    private void CopyChapters()
    {
        Clipboard.SetText(_model.ChaptersForYouTube());
        _model.ShowNote(_model.ChapterProblem() ?? Strings.Editor_ChaptersCopied);
    }

    private string? ChooseFolder()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = Strings.Editor_ChooseFolder };
        return dialog.ShowDialog(this) == true ? dialog.FolderName : null;
    }

    /// <summary>The editor's keys, as the help lists them; the guide tab and text being typed keep theirs.</summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled || _model.Tab != EditorTab.Video || Keyboard.FocusedElement is TextBoxBase) return;
        var model = _model;
        var control = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        var frame = 1.0 / model.Style.ResolvedFrameRate;
        Action? action = (e.Key, control) switch
        {
            (Key.Space, false) => model.TogglePlayback,
            (Key.B, true) => () => { if (model.CanSplit) model.SplitAtPlayhead(); },
            (Key.Delete, false) => _timeline.RemoveSelected,
            (Key.T, true) => model.AddText,
            (Key.E, true) => () => Export(choose: shift),
            (Key.Z, true) => model.Undo,
            (Key.Y, true) => model.Redo,
            (Key.Left, false) => () => model.Seek(model.OutputTime - frame),
            (Key.Right, false) => () => model.Seek(model.OutputTime + frame),
            (Key.Home, false) => () => model.Seek(0),
            (Key.End, false) => () => model.Seek(model.OutputDuration),
            _ => null,
        };
        if (action is null) return;
        action();
        e.Handled = true;
    }

    private static string ShapeName(FrameShape shape) => shape switch
    {
        FrameShape.Wide => Strings.Editor_ShapeWide,
        FrameShape.Square => Strings.Editor_ShapeSquare,
        _ => Strings.Editor_ShapeVertical,
    };

    private static Button Glyph(string glyph, string name, Action action)
    {
        var button = new Button { Content = glyph, ToolTip = name, Width = 36, Height = 32 };
        button.SetResourceReference(StyleProperty, "GlyphButton");
        AutomationProperties.SetName(button, name);
        button.Click += (_, _) => action();
        return button;
    }

    private static Button Labelled(string text, Action action)
    {
        var button = new Button { Content = text, Padding = new(10, 4, 10, 4), Margin = new(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        button.Click += (_, _) => action();
        return button;
    }

    private static TextBlock Caption(string text) => new() { Text = text, Margin = new(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };

    private static StackPanel Strip(params UIElement[] parts)
    {
        var strip = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var part in parts) strip.Children.Add(part);
        return strip;
    }

    private static void Place(Grid grid, UIElement part, int row, int column)
    {
        Grid.SetRow(part, row);
        Grid.SetColumn(part, column);
        grid.Children.Add(part);
    }
}
