using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using SkiaSharp;
using TorveTra.Editor;
using TorveTra.Foundation;
using TorveTra.Guides;
using TorveTra.Model;
using TorveTra.Resources;

namespace TorveTra.GuideEditor;

/// <summary>
/// Edits one guide: its steps in a list beside the selected step's picture, the tools that mark
/// the picture up, the step's words and the text Windows reads near its click, the guide's title,
/// logo and accent, and its exports. The editor's Guide tab shows it for a project's guide, where
/// it also makes steps from the video; <see cref="GuideEditorWindow"/> shows it for a guide on its own.
/// </summary>
public sealed partial class GuideEditorView : UserControl
{
    /// <summary>The pictures a step or a logo can be made from.</summary>
    private static readonly string s_pictureFilter = Strings.Inspector_PictureFilter + "|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.ico";

    /// <summary>Whether Windows can read text here, asked once: asking makes a recognizer.</summary>
    private static readonly Lazy<bool> s_suggests = new(() => StepSuggester.IsAvailable);

    /// <summary>The drag format of a step dragged within the list: its index.</summary>
    private const string StepFormat = "TorveTra.GuideStepIndex";

    private readonly GuideEditorModel _model;
    private readonly Window _owner;
    private readonly ListBox _steps = new() { BorderThickness = new(0), Background = Brushes.Transparent, AllowDrop = true };
    private readonly GuideCanvas _canvas;
    private readonly Dictionary<GuideTool, ToggleButton> _tools = [];
    private readonly TextBlock _toolHelp = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new(12, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBox _stepTitle = Box(false), _stepText = Box(true), _title = Box(false), _introduction = Box(true);
    private readonly TextBox _accentHex = new() { Width = 96, Margin = new(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, ToolTip = Strings.Inspector_HexHelp };
    private readonly TextBlock _suggestionText = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    private readonly DockPanel _suggestion = new() { Margin = new(0, 6, 0, 0) };
    private readonly StackPanel _marks = new() { Margin = new(0, 8, 0, 0) };
    private readonly Button _undo, _redo, _up, _down, _duplicate, _remove, _replace, _fromPlayhead, _fromClicks, _showInVideo, _export, _video;
    private readonly Button _standardAccent, _brandAccent, _removeLogo, _status;
    private readonly Border _accentSwatch = new() { Width = 22, Height = 22, CornerRadius = new(11), BorderThickness = new(1) };
    private readonly Image _logo = new() { MaxHeight = 48, MaxWidth = 160, HorizontalAlignment = HorizontalAlignment.Left, Stretch = Stretch.Uniform };
    private readonly TextBlock _noLogo = new() { Text = Strings.Brand_NoLogo };
    /// <summary>Small pictures for the list, by picture name; null where the picture can't be read.</summary>
    private readonly Dictionary<string, BitmapSource?> _thumbnails = [];
    /// <summary>Steps whose suggestion was asked for, so a step with none is not read again on every edit.</summary>
    private readonly HashSet<Guid> _asked = [];
    /// <summary>The step ids and pictures the list was made from; other edits only change its texts.</summary>
    private string? _listed;
    private string? _shownPicture, _shownLogo;
    /// <summary>Where the last export went, for the status line.</summary>
    private string? _exported;
    /// <summary>Set while the controls are filled from the model, so their change events edit nothing.</summary>
    private bool _refreshing;
    private Point? _dragFrom;

    /// <summary>Shows <paramref name="model"/>; <paramref name="owner"/> owns the dialogs it opens.</summary>
    public GuideEditorView(GuideEditorModel model, Window owner)
    {
        _model = model;
        _owner = owner;
        _canvas = new GuideCanvas(model);
        AllowDrop = true;

        _undo = Glyph("\uE7A7", Strings.Help_Shortcut_Undo, model.Undo);
        _redo = Glyph("\uE7A6", Strings.Help_Shortcut_Redo, model.Redo);
        _fromPlayhead = TextButton(Strings.GuideEditor_StepFromPlayhead, AddFromPlayhead);
        _fromClicks = TextButton(Strings.GuideEditor_StepsFromClicks, MakeStepsFromClicks);
        _video = TextButton(Strings.GuideEditor_MakeVideo, () => MakeVideo(_video!));
        _export = TextButton(Strings.GuideEditor_Export, () => _export!.ContextMenu.IsOpen = true);
        _export.SetResourceReference(StyleProperty, "AccentButtonStyle");
        _export.ContextMenu = new ContextMenu { PlacementTarget = _export, Placement = PlacementMode.Bottom };
        foreach (var format in Enum.GetValues<GuideExportFormat>())
        {
            var item = new MenuItem { Header = format.Title() };
            item.Click += (_, _) => Export(format);
            _export.ContextMenu.Items.Add(item);
        }
        var bar = new DockPanel { Margin = new(12, 8, 12, 8) };
        var right = Row(_video, _export);
        DockPanel.SetDock(right, Dock.Right);
        bar.Children.Add(right);
        bar.Children.Add(Row(_undo, _redo, TextButton(Strings.GuideEditor_AddPictures, ChoosePictures), _fromPlayhead, _fromClicks));

        _status = new Button { Style = InspectorPanel.PlainButton, Margin = new(12, 0, 12, 8), HorizontalAlignment = HorizontalAlignment.Left };
        _status.Click += (_, _) => { if (_exported is { } path && Path.GetDirectoryName(path) is { } folder) LinkOpener.OpenFolder(folder); };

        // The steps, with what moves, copies and removes the selected one.
        _up = Glyph("\uE74A", Strings.GuideEditor_MoveUp, () => MoveSelected(-1));
        _down = Glyph("\uE74B", Strings.GuideEditor_MoveDown, () => MoveSelected(1));
        _duplicate = Glyph("\uE8C8", Strings.GuideEditor_Duplicate, () => { if (_model.SelectedStepId is { } id) _model.DuplicateStep(id); });
        _remove = Glyph("\uE74D", Strings.Inspector_Remove, () => { if (_model.SelectedStepId is { } id) _model.DeleteStep(id); });
        _steps.SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
        _steps.SelectionChanged += (_, _) => { if (!_refreshing && _steps.SelectedItem is ListBoxItem { Tag: Guid id }) _model.Select(id); };
        _steps.PreviewMouseLeftButtonDown += (_, e) => _dragFrom = e.GetPosition(_steps);
        _steps.PreviewMouseMove += DragStep;
        _steps.Drop += DropStep;
        var side = new DockPanel { Width = 240, Margin = new(12, 0, 0, 12) };
        var stepButtons = Row(_up, _down, _duplicate, _remove);
        DockPanel.SetDock(stepButtons, Dock.Bottom);
        side.Children.Add(stepButtons);
        side.Children.Add(_steps);

        // The picture, its tools above it and the step's words and marks below.
        var tools = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 0, 0, 8) };
        foreach (var tool in Enum.GetValues<GuideTool>())
        {
            var button = new ToggleButton { Content = GuideIcons.Tool(tool), ToolTip = tool.Title(), Width = 34, Height = 30, Margin = new(0, 0, 4, 0) };
            AutomationProperties.SetName(button, tool.Title());
            // Set back on after the click, which would otherwise turn the current tool's button off.
            button.Click += (_, _) => { _model.Tool = tool; button.IsChecked = true; };
            _tools[tool] = button;
            tools.Children.Add(button);
        }
        _toolHelp.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        tools.Children.Add(_toolHelp);
        _replace = TextButton(Strings.GuideEditor_ReplacePicture, ReplacePicture);
        _showInVideo = TextButton(Strings.GuideEditor_ShowInVideo, ShowInVideo);
        var use = TextButton(Strings.GuideEditor_UseSuggestion, () => { if (_model.SelectedStep is { } step) _model.UseSuggestion(step); });
        DockPanel.SetDock(use, Dock.Right);
        _suggestion.Children.Add(use);
        _suggestion.Children.Add(_suggestionText);
        var words = new StackPanel { Margin = new(0, 8, 0, 0) };
        words.Children.Add(Field(Strings.GuideEditor_StepTitle, _stepTitle));
        words.Children.Add(Field(Strings.GuideEditor_StepText, _stepText));
        words.Children.Add(_suggestion);
        words.Children.Add(Row(_replace, _showInVideo));
        words.Children.Add(_marks);
        _stepTitle.TextChanged += (_, _) => EditStep(_stepTitle.Text, (step, text) => step.Title = text, "title");
        _stepText.TextChanged += (_, _) => EditStep(_stepText.Text, (step, text) => step.Text = text, "text");
        var center = new DockPanel { Margin = new(12, 0, 12, 12) };
        DockPanel.SetDock(tools, Dock.Top);
        DockPanel.SetDock(words, Dock.Bottom);
        center.Children.Add(tools);
        center.Children.Add(words);
        center.Children.Add(_canvas);

        // The guide as a whole: its title, introduction, logo and accent.
        _standardAccent = TextButton(Strings.GuideEditor_StandardAccent, () => _model.SetAccent(null));
        _brandAccent = TextButton(Strings.Brand_UseColor, () => { if (BrandKit.Shared.Color is { } color) _model.SetAccent(color); });
        _removeLogo = TextButton(Strings.Inspector_Remove, _model.RemoveLogo);
        _accentSwatch.SetResourceReference(Border.BorderBrushProperty, "ControlStrongStrokeColorDefaultBrush");
        AutomationProperties.SetName(_accentHex, Strings.GuideEditor_Accent);
        _accentHex.KeyDown += (_, e) => { if (e.Key == Key.Enter) ApplyHex(); };
        _accentHex.LostKeyboardFocus += (_, _) => ApplyHex();
        _title.TextChanged += (_, _) => EditGuide(_title.Text, (guide, text) => guide.Title = text, "guide-title");
        _introduction.TextChanged += (_, _) => EditGuide(_introduction.Text, (guide, text) => guide.Introduction = text, "guide-introduction");
        var guidePanel = new StackPanel { Width = 260, Margin = new(0, 0, 12, 12) };
        guidePanel.Children.Add(Field(Strings.GuideEditor_GuideTitle, _title));
        guidePanel.Children.Add(Field(Strings.GuideEditor_Introduction, _introduction));
        guidePanel.Children.Add(Label(Strings.Brand_Logo));
        guidePanel.Children.Add(_logo);
        guidePanel.Children.Add(_noLogo);
        guidePanel.Children.Add(Row(TextButton(Strings.Settings_Choose, ChooseLogo), _removeLogo));
        guidePanel.Children.Add(Label(Strings.GuideEditor_Accent));
        guidePanel.Children.Add(Row(_accentSwatch, _accentHex));
        guidePanel.Children.Add(Row(_standardAccent, _brandAccent));
        var guideSide = WindowFit.Scrolling(guidePanel);
        DockPanel.SetDock(guideSide, Dock.Right);

        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        DockPanel.SetDock(_status, Dock.Bottom);
        DockPanel.SetDock(side, Dock.Left);
        root.Children.Add(bar);
        root.Children.Add(_status);
        root.Children.Add(side);
        root.Children.Add(guideSide);
        root.Children.Add(center);
        Content = root;

        // Followed only while shown, so a view taken away stops reacting to the guide.
        Loaded += (_, _) =>
        {
            _model.Changed += OnChanged;
            Refresh();
        };
        Unloaded += (_, _) => _model.Changed -= OnChanged;
        // Typing in a box again after leaving it is a new undo step, however soon.
        foreach (var box in new[] { _stepTitle, _stepText, _title, _introduction }) box.LostKeyboardFocus += (_, _) => _model.MarkUndoBoundary();
        Drop += (_, e) => { if (e.Data.GetData(DataFormats.FileDrop) is string[] files) Import(files); };
    }

    /// <summary>A box that leaves undo to the guide's history, which also covers its words.</summary>
    private static TextBox Box(bool multiline) => new()
    {
        IsUndoEnabled = false,
        AcceptsReturn = multiline,
        TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
        MinHeight = multiline ? 60 : 0,
        MaxHeight = multiline ? 120 : double.PositiveInfinity,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        Margin = new(0, 2, 0, 8),
    };

    private void OnChanged(GuideEditorModel.Changes changes) => Refresh();

    /// <summary>Fills every control from the model.</summary>
    private void Refresh()
    {
        _refreshing = true;
        try
        {
            var guide = _model.Guide;
            var step = _model.SelectedStep;
            int index = _model.SelectedStepIndex ?? -1;
            ListSteps(guide);
            _undo.IsEnabled = _model.CanUndo;
            _redo.IsEnabled = _model.CanRedo;
            foreach (var (tool, button) in _tools) button.IsChecked = tool == _model.Tool;
            _toolHelp.Text = _model.Tool.Help();
            _up.IsEnabled = index > 0;
            _down.IsEnabled = index >= 0 && index < guide.Steps.Count - 1;
            _duplicate.IsEnabled = _remove.IsEnabled = _replace.IsEnabled = _stepTitle.IsEnabled = _stepText.IsEnabled = step is not null;
            Fill(_stepTitle, step?.Title ?? "");
            Fill(_stepText, step?.Text ?? "");
            Fill(_title, guide.Title);
            Fill(_introduction, guide.Introduction);
            Suggest(step);
            ListMarks(step);
            ShowPicture(step);
            ShowVideo(step);
            ShowBranding(guide.Branding);
            _status.Content = _model.SaveError is { } error ? string.Format(CultureInfo.CurrentCulture, Strings.GuideEditor_SaveFailed, error)
                : _exported is { } path ? string.Format(CultureInfo.CurrentCulture, Strings.GuideEditor_Exported, Path.GetFileName(path)) : null;
        }
        finally
        {
            _refreshing = false;
        }
    }

    private static void Fill(TextBox box, string text)
    {
        if (box.Text != text) box.Text = text;
    }

    /// <summary>Remakes the list when steps or pictures changed; otherwise only its texts and selection follow.</summary>
    private void ListSteps(Guide guide)
    {
        string listed = string.Join("|", guide.Steps.Select(s => s.Id + s.Image));
        if (listed != _listed)
        {
            _listed = listed;
            _steps.Items.Clear();
            foreach (var step in guide.Steps) _steps.Items.Add(StepItem(step));
        }
        for (int i = 0; i < guide.Steps.Count; i++)
        {
            var texts = (StackPanel)((DockPanel)((ListBoxItem)_steps.Items[i]).Content).Children[1];
            ((TextBlock)texts.Children[0]).Text = guide.Steps[i].DisplayTitle(i + 1);
            ((TextBlock)texts.Children[1]).Text = guide.Steps[i].Text.Trim();
        }
        _steps.SelectedIndex = _model.SelectedStepIndex ?? -1;
        if (_steps.SelectedItem is { } selected) _steps.ScrollIntoView(selected);
    }

    private ListBoxItem StepItem(GuideStep step)
    {
        var picture = new Image { Width = 72, Height = 48, Stretch = Stretch.Uniform, Margin = new(0, 0, 8, 0) };
        if (step.Image is { } name) Thumbnail(name, picture);
        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(new TextBlock { FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        var text = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        text.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        texts.Children.Add(text);
        var content = new DockPanel { Margin = new(2, 4, 2, 4) };
        content.Children.Add(picture);
        content.Children.Add(texts);
        return new ListBoxItem { Content = content, Tag = step.Id };
    }

    private async void Thumbnail(string name, Image image)
    {
        if (!_thumbnails.TryGetValue(name, out var picture))
        {
            string folder = _model.Folder;
            _thumbnails[name] = picture = await Task.Run(() => Picture(GuidePictures.Thumbnail(name, folder, 144)));
        }
        image.Source = picture;
    }

    /// <summary>Loads the selected step's picture for the canvas when it is another than the one shown.</summary>
    private async void ShowPicture(GuideStep? step)
    {
        bool missing = step is not null && _model.IsImageMissing(step);
        string? name = missing ? null : step?.Image;
        if (name is not null && name == _shownPicture)
        {
            _canvas.InvalidateVisual();
            return;
        }
        _shownPicture = name;
        _canvas.Show(null, missing);
        if (name is null) return;
        string folder = _model.Folder;
        var picture = await Task.Run(() => Picture(GuidePictures.Thumbnail(name, folder, 2560)));
        // Another step may have been chosen meanwhile.
        if (_shownPicture == name) _canvas.Show(picture, picture is null);
    }

    /// <summary>A picture WPF can draw, made from Skia's premultiplied BGRA and frozen so any thread can hand it over.</summary>
    private static BitmapSource? Picture(SKBitmap? bitmap)
    {
        if (bitmap is null) return null;
        using (bitmap)
        {
            var source = BitmapSource.Create(bitmap.Width, bitmap.Height, 96, 96, PixelFormats.Pbgra32, null,
                bitmap.GetPixels(), bitmap.ByteCount, bitmap.RowBytes);
            source.Freeze();
            return source;
        }
    }

    /// <summary>Offers what Windows reads near the step's click, asked for once per step, unless the step says it already.</summary>
    private void Suggest(GuideStep? step)
    {
        _suggestion.Visibility = Visibility.Collapsed;
        if (step is null || step.Click is null || !s_suggests.Value) return;
        if (_model.Suggestions.TryGetValue(step.Id, out var suggestion))
        {
            if (suggestion == step.Text) return;
            _suggestionText.Text = string.Format(CultureInfo.CurrentCulture, Strings.GuideEditor_Suggestion, suggestion);
            _suggestion.Visibility = Visibility.Visible;
        }
        else if (_asked.Add(step.Id)) _ = _model.LoadSuggestionAsync(step);
    }

    /// <summary>The step's marks, each with its kind, chosen by a click and removed by its button.</summary>
    private void ListMarks(GuideStep? step)
    {
        _marks.Children.Clear();
        if (step is null) return;
        foreach (var mark in step.Annotations)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(GuideIcons.Kind(mark.Kind));
            content.Children.Add(new TextBlock { Text = mark.Kind.Title(), Margin = new(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            var choose = new Button { Content = content, Style = InspectorPanel.PlainButton, Padding = new(6, 3, 6, 3), HorizontalContentAlignment = HorizontalAlignment.Left };
            if (mark.Id == _model.SelectedAnnotationId) choose.SetResourceReference(BackgroundProperty, SettingsPalette.Selected);
            choose.Click += (_, _) => _model.SelectedAnnotationId = mark.Id;
            var remove = Glyph("\uE74D", Strings.Inspector_Remove, () => _model.DeleteAnnotation(mark.Id, step.Id));
            var row = new DockPanel();
            DockPanel.SetDock(remove, Dock.Right);
            row.Children.Add(remove);
            row.Children.Add(choose);
            _marks.Children.Add(row);
        }
    }

    /// <summary>The project's own actions, shown only for a guide opened on its video.</summary>
    private void ShowVideo(GuideStep? step)
    {
        var shown = _model.Video is null ? Visibility.Collapsed : Visibility.Visible;
        _fromPlayhead.Visibility = _fromClicks.Visibility = _showInVideo.Visibility = shown;
        if (_model.Video is not { } video) return;
        _fromClicks.IsEnabled = video.HasClicks;
        bool cut = CutStart(step) is not null;
        _showInVideo.Content = cut ? Strings.GuideEditor_RestoreMoment : Strings.GuideEditor_ShowInVideo;
        _showInVideo.IsEnabled = step is not null && (cut || _model.VideoLink(step) is GuideVideoLink.InVideo);
    }

    /// <summary>Where the removed part of the video that holds the step's moment starts, or null.</summary>
    private double? CutStart(GuideStep? step)
        => step?.VideoTime is { } time && _model.Video is { } video
           && video.Edits?.Segments(video.Duration).FirstOrDefault(s => s.IsRemoved && s.Contains(time)) is { IsRemoved: true } segment
            ? segment.Start : null;

    private void ShowBranding(GuideBranding branding)
    {
        var accent = branding.ResolvedAccent;
        _accentSwatch.Background = InspectorPanel.BrushOf(accent);
        if (!_accentHex.IsKeyboardFocusWithin) Fill(_accentHex, accent.Hex);
        _standardAccent.IsEnabled = branding.Accent is not null;
        _brandAccent.Visibility = BrandKit.Shared.Color is { } brand && !InspectorPanel.Same(brand, accent) ? Visibility.Visible : Visibility.Collapsed;
        _removeLogo.IsEnabled = branding.Logo is not null;
        _noLogo.Visibility = branding.Logo is null ? Visibility.Visible : Visibility.Collapsed;
        if (branding.Logo != _shownLogo) ShowLogo(branding.Logo);
    }

    private async void ShowLogo(string? name)
    {
        _shownLogo = name;
        _logo.Source = null;
        if (name is null) return;
        string folder = _model.Folder;
        var logo = await Task.Run(() => Picture(GuidePictures.Logo(name, folder)));
        if (_shownLogo == name) _logo.Source = logo;
    }

    private void EditStep(string text, Action<GuideStep, string> change, string field)
    {
        if (!_refreshing && _model.SelectedStepId is { } id) _model.UpdateStep(id, step => change(step, text), field + "-" + id);
    }

    private void EditGuide(string text, Action<Guide, string> change, string field)
    {
        if (!_refreshing) _model.UpdateGuide(guide => change(guide, text), field);
    }

    private void ApplyHex()
    {
        // Left alone while the text is no colour yet, or the colour it already is.
        if (InspectorPanel.ParseHex(_accentHex.Text) is { } color && !InspectorPanel.Same(color, _model.Guide.Branding.ResolvedAccent))
            _model.SetAccent(color);
    }

    private void MoveSelected(int offset)
    {
        if (_model.SelectedStepId is { } id) _model.MoveStep(id, offset);
    }

    /// <summary>Undo and redo, for the words too, and Delete for the chosen mark, or the chosen step from the list.</summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        bool control = Keyboard.Modifiers.HasFlag(ModifierKeys.Control), shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        if (control && (e.Key == Key.Y || e.Key == Key.Z && shift)) _model.Redo();
        else if (control && e.Key == Key.Z) _model.Undo();
        else if (e.Key == Key.Delete && Keyboard.FocusedElement is not TextBox)
        {
            if (!_model.DeleteSelectedAnnotation() && _steps.IsKeyboardFocusWithin && _model.SelectedStepId is { } id) _model.DeleteStep(id);
        }
        else return;
        e.Handled = true;
    }

    /// <summary>Starts dragging the step under the pointer once it has moved a little.</summary>
    private void DragStep(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || _dragFrom is not { } from) return;
        var at = e.GetPosition(_steps);
        if (Math.Abs(at.X - from.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(at.Y - from.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        _dragFrom = null;
        if (ItemsControl.ContainerFromElement(_steps, (DependencyObject)e.OriginalSource) is not ListBoxItem item) return;
        DragDrop.DoDragDrop(_steps, new DataObject(StepFormat, _steps.Items.IndexOf(item)), DragDropEffects.Move);
    }

    /// <summary>Puts a dragged step before the step it is dropped on, or after it when dropped on its lower half.</summary>
    private void DropStep(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(StepFormat) is not int from) return;
        int destination = _steps.Items.Count;
        if (ItemsControl.ContainerFromElement(_steps, (DependencyObject)e.OriginalSource) is ListBoxItem item)
        {
            destination = _steps.Items.IndexOf(item);
            if (e.GetPosition(item).Y > item.ActualHeight / 2) destination++;
        }
        _model.MoveSteps([from], destination);
        e.Handled = true;
    }

    private void ChoosePictures()
    {
        var picker = new OpenFileDialog { Title = Strings.GuideEditor_AddPictures, Filter = s_pictureFilter, Multiselect = true, CheckFileExists = true };
        if (picker.ShowDialog(_owner) == true) Import(picker.FileNames);
    }

    /// <summary>A step for each picture, after the selected one; those that can't be read are named.</summary>
    private async void Import(IEnumerable<string> paths)
    {
        var failed = await _model.ImportImagesAsync(paths);
        if (failed.Count > 0) MessageDialog.Show(_owner, Strings.GuideEditor_ImportFailed, string.Join(", ", failed), MessageBoxImage.Warning);
    }

    private void ReplacePicture()
    {
        if (_model.SelectedStepId is { } id) PickPicture(Strings.GuideEditor_ReplacePicture, path => _model.ReplaceImage(id, path));
    }

    private void ChooseLogo() => PickPicture(Strings.Inspector_ChooseLogo, path => _model.SetLogo(path));

    /// <summary>Asks for a picture and hands it on; a picture that can't be used is reported.</summary>
    private void PickPicture(string title, Action<string> use)
    {
        var picker = new OpenFileDialog { Title = title, Filter = s_pictureFilter, CheckFileExists = true };
        if (picker.ShowDialog(_owner) != true) return;
        try
        {
            use(picker.FileName);
        }
        catch (Exception error) when (error is GuideException or IOException or UnauthorizedAccessException or OutOfMemoryException)
        {
            Log.Write(error);
            MessageDialog.Show(_owner, error.Message, null, MessageBoxImage.Warning);
        }
    }

    private async void AddFromPlayhead()
    {
        try
        {
            await _model.AddStepFromVideoAsync();
        }
        catch (Exception error) when (error is GuideException or IOException or UnauthorizedAccessException or OutOfMemoryException)
        {
            Log.Write(error);
            MessageDialog.Show(_owner, error.Message, null, MessageBoxImage.Warning);
        }
    }

    /// <summary>The video makes a step for each click without one and reports how it went itself.</summary>
    private async void MakeStepsFromClicks()
    {
        if (_model.Video is not { } video) return;
        _fromClicks.IsEnabled = false;
        try
        {
            await video.MakeStepsFromClicksAsync();
        }
        finally
        {
            _fromClicks.IsEnabled = video.HasClicks;
        }
    }

    /// <summary>Shows the step's moment in the video, or puts back the part of the video that was cut with it.</summary>
    private void ShowInVideo()
    {
        if (_model.SelectedStep is not { } step) return;
        if (CutStart(step) is { } start) _model.Video?.RestoreSegment(start);
        else _model.ShowInVideo(step);
    }

    /// <summary>Asks where the export goes, then writes it away from the window.</summary>
    private async void Export(GuideExportFormat format)
    {
        string? extension = format.FileExtension();
        var picker = new SaveFileDialog
        {
            Title = format.Title(),
            FileName = FileNaming.SafeName(_model.Guide.DisplayTitle),
            Filter = format switch
            {
                GuideExportFormat.Pdf => Strings.GuideEditor_FilePdf + "|*.pdf",
                GuideExportFormat.Html => Strings.GuideEditor_FileHtml + "|*.html",
                // Markdown is a folder by that name, holding the document and its pictures.
                _ => Strings.GuideEditor_FileMarkdown + "|*.*"
            },
            DefaultExt = extension ?? "",
            AddExtension = extension is not null,
            OverwritePrompt = extension is not null,
        };
        if (Preferences.Shared.ExportFolder is { } exports && Directory.Exists(exports)) picker.InitialDirectory = exports;
        if (picker.ShowDialog(_owner) != true) return;
        var guide = _model.Guide.Clone();
        string folder = _model.Folder, destination = picker.FileName, staging = StorageLocations.StagingFolder;
        _export.IsEnabled = false;
        try
        {
            await Task.Run(() => GuideExporter.Export(guide, folder, format, destination, staging));
            _exported = destination;
            Refresh();
        }
        catch (Exception error) when (error is GuideException or IOException or UnauthorizedAccessException or OutOfMemoryException)
        {
            Log.Write(error);
            MessageDialog.Show(_owner, Strings.GuideEditor_ExportFailed, error.Message, MessageBoxImage.Error);
        }
        finally
        {
            _export.IsEnabled = true;
        }
    }

    /// <summary>Makes a video project of the guide, places it among the projects and opens it.</summary>
    partial void MakeVideo(Button button);

    private static Button Glyph(string glyph, string name, Action action)
    {
        var button = new Button { Content = glyph, ToolTip = name, Width = 32, Height = 30 };
        button.SetResourceReference(StyleProperty, "GlyphButton");
        AutomationProperties.SetName(button, name);
        button.Click += (_, _) => action();
        return button;
    }

    private static Button TextButton(string text, Action action)
    {
        var button = new Button { Content = text, Padding = new(10, 4, 10, 4), Margin = new(0, 0, 6, 0) };
        button.Click += (_, _) => action();
        return button;
    }

    private static StackPanel Row(params UIElement[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 4, 0, 4) };
        foreach (var child in children) row.Children.Add(child);
        return row;
    }

    private static TextBlock Label(string text) => new() { Text = text, FontWeight = FontWeights.SemiBold, Margin = new(0, 8, 0, 2) };

    private static StackPanel Field(string label, TextBox box)
    {
        AutomationProperties.SetName(box, label);
        var field = new StackPanel();
        field.Children.Add(Label(label));
        field.Children.Add(box);
        return field;
    }
}
