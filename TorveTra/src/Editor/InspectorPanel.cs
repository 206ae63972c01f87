using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using TorveTra.Foundation;
using TorveTra.Model;
using TorveTra.Projects;
using TorveTra.Resources;

namespace TorveTra.Editor;

/// <summary>
/// The column beside the preview: the selected item's controls, or with nothing selected the
/// project's, each calling what the editor model and its commands offer.
/// </summary>
public sealed partial class InspectorPanel : ScrollViewer
{
    private readonly EditorModel _model;
    private readonly Window _owner;
    private readonly StackPanel _body = new() { Margin = new Thickness(16, 4, 16, 16) };
    private bool _quiet, _pending;

    public InspectorPanel(EditorModel model, Window owner)
    {
        _model = model;
        _owner = owner;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        Content = _body;
        model.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(EditorModel.SelectedZoomId) or nameof(EditorModel.SelectedItemId)
                or nameof(EditorModel.IsListening) or nameof(EditorModel.GuideModel) or nameof(EditorModel.GuideStepCount))
                Refresh();
        };
        model.StyleChanged += Refresh;
        model.SpeechChanged += Refresh;
        Build();
    }

    /// <summary>Rebuilds once the burst of changes has settled, unless the change came from a control that already shows it.</summary>
    private void Refresh()
    {
        if (_quiet || _pending) return;
        _pending = true;
        Dispatcher.BeginInvoke(() => { _pending = false; Build(); }, DispatcherPriority.Background);
    }

    /// <summary>An edit from a control that keeps its own value, such as a slider mid-drag or a box being typed in.</summary>
    private void Quiet(Action edit)
    {
        _quiet = true;
        try { edit(); }
        finally { _quiet = false; }
    }

    private void Build()
    {
        _body.Children.Clear();
        if (Selection() is not { } shown)
        {
            Project();
            return;
        }

        Add(Act(Strings.Inspector_Back, () =>
        {
            _model.SelectedItemId = null;
            _model.SelectedZoomId = null;
            _model.SelectedSegmentStart = null;
        }));
        shown();
    }

    /// <summary>What shows the selected item, or null when nothing that exists is selected.</summary>
    private Action? Selection()
    {
        ProjectStyle style = _model.Style;
        if (_model.SelectedZoom is { } zoom) return () => ZoomItem(zoom);
        if (_model.SelectedItemId is not { } id) return null;
        if (style.Texts.Find(t => t.Id == id) is { } text) return () => TextItem(text);
        if (style.Callouts.Find(c => c.Id == id) is { } callout) return () => CalloutItem(callout);
        if (_model.Blur(id) is { } blur) return () => BlurItem(blur);
        if (style.Chapters.Find(c => c.Id == id) is { } chapter) return () => ChapterItem(chapter);
        if (style.CameraMoments.Find(m => m.Id == id) is { } moment) return () => MomentItem(moment);
        if (style.FrameKeyframes.Find(k => k.Id == id) is { } keyframe) return () => KeyframeItem(keyframe);
        return null;
    }

    private void ZoomItem(ZoomEdit zoom)
    {
        Heading(Strings.Inspector_Zoom);
        Add(Act(Strings.Inspector_ZoomArea, () => ZoomAreaDialog.Run(_model, _owner, zoom.Id)));
        Add(Labeled(Strings.Inspector_Depth, Slider(1, 4, zoom.Depth ?? _model.Style.ZoomDepth,
            depth => _model.EditZoom(zoom.Id, z => z with { Depth = depth }, $"zoom-depth-{zoom.Id}"))));
        Add(Act(Strings.Inspector_Remove, () => _model.DeleteZoom(zoom.Id)));
    }

    private void TextItem(TextOverlay text)
    {
        Heading(Strings.Inspector_Text);
        Add(Labeled(Strings.Inspector_Text, Field(text.Text,
            value => _model.EditText(text.Id, t => t with { Text = value }, $"text-{text.Id}"), lines: true)));
        Add(Labeled(Strings.Inspector_TextStyle, Choice(TextStyleNames, (int)text.Style,
            i => _model.EditText(text.Id, t => t with { Style = (TextStyle)i }))));
        Add(Labeled(Strings.Background_Color, ColorField(text.Color, color => _model.EditText(text.Id, t => t with { Color = color }))));
        Add(Labeled(Strings.Inspector_Size, Slider(0.5, 2, text.Size,
            size => _model.EditText(text.Id, t => t with { Size = size }, $"text-size-{text.Id}"))));
        Place(text.Horizontal, text.Vertical, across => _model.EditText(text.Id, t => t with { Horizontal = across }),
            upDown => _model.EditText(text.Id, t => t with { Vertical = upDown }));
        Add(Labeled(Strings.Inspector_Animation, Choice(TextAnimationNames, (int)text.Animation,
            i => _model.EditText(text.Id, t => t with { Animation = (TextAnimation)i }))));
        Add(Act(Strings.Inspector_Remove, () => _model.RemoveText(text.Id)));
    }

    private void CalloutItem(Callout callout)
    {
        Heading(Strings.Inspector_Callout);
        Add(Labeled(Strings.Inspector_Kind, Choice(CalloutKindNames, (int)callout.Kind,
            i => _model.UpdateCallout(_model.ChangingKind(callout, (CalloutKind)i)))));
        Add(Act(Strings.Inspector_PlaceCallout, () => CalloutDialog.Run(_model, _owner, callout.Id)));
        if (CalloutKinds.IsPoint(callout.Kind))
            Add(Labeled(Strings.Inspector_Text, Field(callout.Text,
                value => _model.EditCallout(callout.Id, c => c with { Text = value }, $"callout-{callout.Id}"))));
        if (CalloutKinds.HasColor(callout.Kind))
            Add(Labeled(Strings.Background_Color, ColorField(callout.Color, color => _model.EditCallout(callout.Id, c => c with { Color = color }))));
        Add(Act(Strings.Inspector_Remove, () => _model.RemoveCallout(callout.Id)));
    }

    private void BlurItem(BlurRegion blur)
    {
        Heading(Strings.Inspector_HiddenArea);
        Add(Act(Strings.Inspector_EditArea, () => HideAreaDialog.Run(_model, _owner, blur, isNew: false)));
        if (blur.Follow is { } follow)
        {
            Add(Act(Strings.Inspector_AddKeyframe, () => HideAreaDialog.Run(_model, _owner, blur, isNew: false, addKeyframe: true)));
            if (follow.Keyframes.Count > 0) Add(Act(Strings.Inspector_RemoveKeyframe, () => _model.RemoveNearestBlurKeyframe(blur.Id)));
        }

        Add(Row(Act(Strings.Inspector_StartAtPlayhead, () => _model.SetBlurTimes(blur.Id, _model.SourceTime, blur.End)),
            Act(Strings.Inspector_EndAtPlayhead, () => _model.SetBlurTimes(blur.Id, blur.Start, _model.SourceTime))));
        Add(Act(Strings.Inspector_Remove, () => _model.RemoveBlur(blur.Id)));
    }

    private void ChapterItem(Chapter chapter)
    {
        Heading(Strings.Inspector_Chapter);
        Add(Labeled(Strings.Inspector_Title, Field(chapter.Title, value => _model.RenameChapter(chapter.Id, value))));
        Add(Act(Strings.Inspector_Remove, () => _model.RemoveChapter(chapter.Id)));
    }

    private void MomentItem(CameraMoment moment)
    {
        Heading(Strings.Inspector_CameraMoment);
        Add(Labeled(Strings.Inspector_Layout, Choice(CameraLayoutNames, (int)moment.Layout,
            i => _model.EditCameraMoment(moment.Id, m => m with { Layout = (CameraLayout)i }))));
        Add(Act(Strings.Inspector_Remove, () => _model.RemoveCameraMoment(moment.Id)));
    }

    private void KeyframeItem(FrameKeyframe keyframe)
    {
        Heading(Strings.Inspector_FrameKeyframe);
        Add(Note(EditorWindow.TimeText(keyframe.Time)));
        Add(Row(Act(Strings.Inspector_Remove, () => _model.RemoveFrameKeyframe(keyframe.Id)),
            Act(Strings.Inspector_FrameAutomatic, _model.FrameBackToAutomatic)));
    }

    /// <summary>The whole project's controls, beside what the window's own bar and timeline hold.</summary>
    private void Project()
    {
        ProjectStyle style = _model.Style;

        Heading(Strings.Inspector_Zooms);
        Add(Row(Act(Strings.Inspector_AddZoom, _model.AddZoom),
            Act(Strings.Inspector_ZoomsAutomatic, _model.ResetZoomsToAutomatic, style.Zooms is not null)));
        Add(Labeled(Strings.Inspector_Depth, Slider(1, 4, style.ZoomDepth, depth => _model.Change(s => s.ZoomDepth = depth, "zoom-depth"))));
        if (style.ZoomEffect != ZoomEffect.Plain)
            Add(Labeled(Strings.Inspector_EffectStrength, Slider(0, 1, style.EffectStrength,
                strength => _model.Change(s => s.EffectStrength = strength, "effect-strength"))));
        Add(Labeled(Strings.Inspector_CursorSmoothing, Slider(0, 1, style.CursorSmoothing,
            smoothing => _model.Change(s => s.CursorSmoothing = smoothing, "cursor-smoothing"))));
        Add(Toggle(Strings.Inspector_ShowCursor, style.ShowCursor, on => _model.Change(s => s.ShowCursor = on)));
        Add(Toggle(Strings.Inspector_ShowShortcuts, style.ShowShortcuts, on => _model.Change(s => s.ShowShortcuts = on)));

        Heading(Strings.Inspector_Texts);
        Add(Act(Strings.Inspector_AddText, _model.AddText));

        Heading(Strings.Inspector_Callouts);
        Add(Row([.. Enum.GetValues<CalloutKind>().Select(kind =>
            Act(CalloutKindNames[(int)kind], () => CalloutDialog.RunNew(_model, _owner, kind)))]));

        Heading(Strings.Inspector_HiddenAreas);
        Add(Act(Strings.Inspector_HideArea, () => HideAreaDialog.Run(_model, _owner, _model.NewBlur(), isNew: true)));

        Heading(Strings.Inspector_Chapters);
        Add(Row(Act(Strings.Inspector_AddChapter, _model.AddChapter),
            Act(Strings.Inspector_ChaptersFromTexts, _model.MakeChaptersFromTexts, style.Texts.Count > 0),
            Act(Strings.Inspector_ChaptersFromSteps, _model.MakeChaptersFromSteps, _model.CanMakeChaptersFromSteps)));

        if (_model.HasCamera)
        {
            Heading(Strings.Inspector_CameraMoments);
            Add(Act(Strings.Inspector_AddCameraMoment, () => _model.AddCameraMoment(CameraLayout.FullScreen)));
            Add(Toggle(Strings.Inspector_ShowCamera, style.ShowCamera, on => _model.Change(s => s.ShowCamera = on)));
            Add(Toggle(Strings.Inspector_CameraAutoMove, style.CameraAutoMove, on => _model.Change(s => s.CameraAutoMove = on)));
            Add(Labeled(Strings.Inspector_Size, Slider(0.1, 0.5, style.CameraSize, size => _model.Change(s => s.CameraSize = size, "camera-size"))));
            Add(Labeled(Strings.Inspector_Shape, Choice(CameraShapeNames, (int)style.CameraShape,
                i => _model.Change(s => s.CameraShape = (CameraShape)i))));
            Add(Toggle(Strings.Inspector_Mirror, style.CameraMirror, on => _model.Change(s => s.CameraMirror = on)));
            Place(style.CameraHorizontal, style.CameraVertical, across => _model.Change(s => s.CameraHorizontal = across),
                upDown => _model.Change(s => s.CameraVertical = upDown));
        }

        // The window's bar turns the cards on; their words are set here.
        if (style.Intro.IsOn) Card(CardRole.Introduction, Strings.Editor_Intro, style.Intro);
        if (style.Outro.IsOn) Card(CardRole.Outro, Strings.Editor_Outro, style.Outro);

        if (_model.ShowsFrameKeyframes)
        {
            Heading(Strings.Inspector_Framing);
            Add(Row(Act(Strings.Inspector_AddFrameKeyframe, _model.AddFrameKeyframe),
                Act(Strings.Inspector_FrameAutomatic, _model.FrameBackToAutomatic, style.FrameKeyframes.Count > 0)));
            Add(Toggle(Strings.Inspector_FrameFollows, style.FrameFollows, on => _model.Change(s => s.FrameFollows = on)));
        }

        Heading(Strings.Inspector_Look);
        List<Look> looks = [.. LookLibrary.Shared.Saved];
        if (looks.Count > 0)
            Add(Labeled(Strings.Inspector_ApplyLook, Choice([.. looks.Select(l => l.Name)], -1, i => _model.ApplyLook(looks[i]))));
        Add(Act(Strings.Inspector_SaveLook, SaveLook));

        Heading(Strings.Settings_Background);
        Add(Labeled(Strings.Inspector_Kind, Choice(BackgroundKindNames, (int)style.BackgroundKind,
            i => _model.Change(s => s.BackgroundKind = (BackgroundKind)i))));
        if (style.BackgroundKind == BackgroundKind.SolidColor)
            Add(Labeled(Strings.Background_Color, ColorField(style.Color, color => _model.Change(s => s.Color = color))));
        if (style.BackgroundKind == BackgroundKind.Gradient)
            Add(Labeled(Strings.Background_Gradient, Gradients(style.Gradient)));
        Add(Labeled(Strings.Inspector_Padding, Slider(0, 0.2, style.Padding, padding => _model.Change(s => s.Padding = padding, "padding"))));
        Add(Row(Act(Strings.Inspector_ChooseWallpaper, () => Picture(Strings.Inspector_ChooseWallpaper, _model.SetWallpaper)),
            Act(Strings.Inspector_RemoveWallpaper, _model.RemoveWallpaper, style.Wallpaper is not null)));
        if (style.Wallpaper is not null)
            Add(Labeled(Strings.Inspector_WallpaperBlur, Slider(0, 1, style.WallpaperBlur,
                blur => _model.Change(s => s.WallpaperBlur = blur, "wallpaper-blur"))));
        Add(Row(Act(Strings.Inspector_ChooseLogo, () => Picture(Strings.Inspector_ChooseLogo, _model.SetLogo)),
            Act(Strings.Inspector_RemoveLogo, _model.RemoveLogo, style.Logo is not null)));
        if (style.Logo is { } logo)
        {
            Add(Labeled(Strings.Inspector_Size, Slider(0.03, 0.3, logo.Size, size => _model.Change(s => s.Logo = s.Logo! with { Size = size }, "logo-size"))));
            Place(logo.Horizontal, logo.Vertical, across => _model.Change(s => s.Logo = s.Logo! with { Horizontal = across }),
                upDown => _model.Change(s => s.Logo = s.Logo! with { Vertical = upDown }));
            Add(Labeled(Strings.Inspector_Opacity, Slider(0, 1, logo.Opacity,
                opacity => _model.Change(s => s.Logo = s.Logo! with { Opacity = opacity }, "logo-opacity"))));
        }
        if (BrandKit.Shared.Color is { } brand)
            Add(Act(Strings.Inspector_UseBrandColor, () => _model.UseBrandColor(brand)));

        Sound(style);
        Captions(style);

        Heading(Strings.Inspector_PausesAndWaits);
        Add(Row(Act(Strings.Inspector_CutPauses, () => _ = _model.TightenPausesAsync(), !_model.IsListening),
            Act(Strings.Inspector_SpeedUpWaiting, () => _ = _model.SpeedUpWaitingAsync(), !_model.IsListening)));
    }

    /// <summary>A card's words, and a look at it.</summary>
    private void Card(CardRole role, string name, TitleCard card)
    {
        Heading(name);
        TitleCard Of(ProjectStyle s) => role == CardRole.Introduction ? s.Intro : s.Outro;
        Add(Labeled(Strings.Inspector_Title, Field(card.Title, value => _model.Change(s => Of(s).Title = value, $"{role}-title"))));
        Add(Labeled(Strings.Inspector_Subtitle, Field(card.Subtitle, value => _model.Change(s => Of(s).Subtitle = value, $"{role}-subtitle"))));
        Add(Labeled(Strings.Inspector_CardAction, Field(card.Action, value => _model.Change(s => Of(s).Action = value, $"{role}-action"))));
        Add(Act(Strings.Editor_Preview, () => _model.PreviewCard(role)));
    }

    /// <summary>Music, the recorded tracks' volumes, the voice, and the click and typing sounds.</summary>
    private void Sound(ProjectStyle style)
    {
        Heading(Strings.Settings_Audio);
        if (style.Music is { } music)
        {
            Add(Labeled(Strings.Inspector_Music, new TextBlock { Text = music.Title, TextTrimming = TextTrimming.CharacterEllipsis }));
            Add(Labeled(Strings.Inspector_Volume, Slider(0, 1, music.Volume,
                volume => _model.Change(s => s.Music = s.Music! with { Volume = volume }, "music-volume"))));
            Add(Toggle(Strings.Inspector_MusicDucks, music.Ducks, on => _model.Change(s => s.Music = s.Music! with { Ducks = on })));
        }

        Add(Row(Act(Strings.Editor_ChooseMusic, () => _model.ChooseMusic(_owner)),
            Act(Strings.Inspector_RemoveMusic, _model.RemoveMusic, style.Music is not null)));
        List<AudioSource> sources = _model.Project.AudioSources;
        if (sources.Contains(AudioSource.SystemAudio))
            Add(Labeled(Strings.Inspector_ComputerSound, Slider(0, 1, style.SystemVolume,
                volume => _model.Change(s => s.SystemVolume = volume, "system-volume"))));
        if (sources.Contains(AudioSource.Microphone))
        {
            Add(Labeled(Strings.Inspector_Microphone, Slider(0, 1, style.MicrophoneVolume,
                volume => _model.Change(s => s.MicrophoneVolume = volume, "microphone-volume"))));
            Add(Toggle(Strings.Inspector_EnhanceVoice, style.EnhanceVoice, on => _model.Change(s => s.EnhanceVoice = on)));
            Add(Toggle(Strings.Inspector_ReduceNoise, style.ReduceNoise, on => _model.Change(s => s.ReduceNoise = on)));
        }

        Add(Toggle(Strings.Inspector_ClickSounds, style.ClickSounds, on => _model.Change(s => s.ClickSounds = on)));
        Add(Toggle(Strings.Inspector_TypingSounds, style.TypingSounds, on => _model.Change(s => s.TypingSounds = on)));
        Add(Labeled(Strings.Inspector_SoundsVolume, Slider(0, 1, style.SoundVolume,
            volume => _model.Change(s => s.SoundVolume = volume, "sound-volume"))));
    }

    /// <summary>Showing and editing the captions, and making them: the language, then progress or the button.</summary>
    private void Captions(ProjectStyle style)
    {
        Heading(Strings.Settings_Captions);
        if (style.Captions.Count > 0)
        {
            Add(Toggle(Strings.Inspector_ShowCaptions, style.ShowCaptions, on => _model.Change(s => s.ShowCaptions = on)));
            Add(Labeled(Strings.Inspector_CaptionStyle, Choice(CaptionStyleNames, (int)style.CaptionStyle,
                i => _model.Change(s => s.CaptionStyle = (CaptionStyle)i))));
            Add(Labeled(Strings.Inspector_Size, Slider(0.5, 2, style.CaptionSize, size => _model.Change(s => s.CaptionSize = size, "caption-size"))));
            Add(Act(Strings.Inspector_EditCaptionsTitle, () => CaptionEditorDialog.Run(_model, _owner)));
        }

        if (_model.IsMakingCaptions)
        {
            Add(Note(_model.CaptionStage ?? Strings.Pauses_Listening));
            Add(new ProgressBar
            {
                Minimum = 0, Maximum = 1, Height = 6, Margin = new Thickness(0, 0, 0, 6),
                Value = _model.CaptionProgress ?? 0, IsIndeterminate = _model.CaptionProgress is null,
            });
            Add(Act(Strings.Common_Cancel, _model.CancelCaptions));
        }
        else
        {
            IReadOnlyList<string> languages = SpeechLanguages.All;
            Add(Labeled(Strings.Captions_Language, Choice([.. languages.Select(SpeechLanguages.Name)],
                languages.ToList().IndexOf(_model.CaptionLanguage), i => _model.CaptionLanguage = languages[i])));
            if (!EditorModel.HasChosenModel)
                Add(Note(string.Format(CultureInfo.CurrentCulture, Strings.Captions_WillDownload, EditorModel.ChosenModel.Name, EditorModel.ChosenModel.Megabytes)));
            Add(Act(Strings.Captions_Create, () => _ = _model.CreateCaptionsAsync(), _model.HasVoice));
        }

        if (_model.CaptionError is { } error) Add(Note(error));
    }

    /// <summary>Keeps the project's style, under a name asked for, among the saved looks.</summary>
    private void SaveLook()
    {
        if (NameDialog.Ask(_owner, Strings.Inspector_SaveLookTitle, Strings.Inspector_SaveLookNote, Strings.Inspector_LookName,
                Strings.Inspector_SaveLookAction) is not { } name) return;
        LookLibrary.Shared.Replace([.. LookLibrary.Shared.Saved, new Look { Name = name, Style = _model.Style.Clone() }]);
        Refresh();
    }

    /// <summary>Asks for a picture and hands it on; one that can't be read is told in the note.</summary>
    private void Picture(string title, Action<string> use)
    {
        OpenFileDialog dialog = new()
        {
            Title = title,
            Filter = Strings.Inspector_PictureFilter + "|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.ico",
        };
        if (dialog.ShowDialog(_owner) != true) return;
        try { use(dialog.FileName); }
        catch (Exception error) when (error is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            _model.ShowNote(error.Message);
        }
    }

    private WrapPanel Gradients(int current)
    {
        WrapPanel swatches = new();
        foreach (BackgroundGradient gradient in BackgroundGradient.Presets)
        {
            Border fill = new()
            {
                Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
                Background = new LinearGradientBrush(ToColor(gradient.Start), ToColor(gradient.End), 45),
                BorderThickness = new Thickness(gradient.Id == current ? 2 : 0),
            };
            fill.SetResourceReference(Border.BorderBrushProperty, "AccentFillColorDefaultBrush");
            Button swatch = new() { Content = fill, Style = PlainButton, Margin = new Thickness(0, 0, 6, 6), Cursor = Cursors.Hand };
            AutomationProperties.SetName(swatch, Strings.Background_Gradient + " " + (gradient.Id + 1));
            swatch.Click += (_, _) => _model.Change(s => s.Gradient = gradient.Id);
            swatches.Children.Add(swatch);
        }

        return swatches;
    }

    private void Add(UIElement element) => _body.Children.Add(element);

    /// <summary>Where an item sits in the frame: a row across and a row up and down.</summary>
    private void Place(TextHorizontal across, TextVertical upDown, Action<TextHorizontal> setAcross, Action<TextVertical> setUpDown)
    {
        Add(Labeled(Strings.Inspector_Across, Choice(AcrossNames, (int)across, i => setAcross((TextHorizontal)i))));
        Add(Labeled(Strings.Inspector_UpDown, Choice(UpDownNames, (int)upDown, i => setUpDown((TextVertical)i))));
    }

    private void Heading(string text) => Add(new TextBlock
    {
        Text = text, FontWeight = FontWeights.SemiBold, FontSize = 15, Margin = new Thickness(0, 16, 0, 6),
    });

    private static TextBlock Note(string text)
    {
        TextBlock note = new() { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 0, 0, 6) };
        note.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        return note;
    }

    private static Button Act(string text, Action action, bool enabled = true)
    {
        Button button = new()
        {
            Content = text, IsEnabled = enabled, Padding = new Thickness(10, 4, 10, 5),
            Margin = new Thickness(0, 0, 6, 6), HorizontalAlignment = HorizontalAlignment.Left,
        };
        button.Click += (_, _) => action();
        return button;
    }

    private static WrapPanel Row(params UIElement[] elements)
    {
        WrapPanel row = new();
        foreach (UIElement element in elements) row.Children.Add(element);
        return row;
    }

    private static StackPanel Labeled(string label, FrameworkElement control)
    {
        AutomationProperties.SetName(control, label);
        return new StackPanel
        {
            Margin = new Thickness(0, 0, 0, 8),
            Children = { new TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 3) }, control },
        };
    }

    /// <summary>A check box; its handlers come after its value, so showing it changes nothing.</summary>
    private static CheckBox Toggle(string text, bool value, Action<bool> changed)
    {
        CheckBox box = new() { Content = text, IsChecked = value, Margin = new Thickness(0, 2, 0, 8) };
        box.Checked += (_, _) => changed(true);
        box.Unchecked += (_, _) => changed(false);
        return box;
    }

    private static ComboBox Choice(string[] names, int index, Action<int> chosen)
    {
        ComboBox box = new() { ItemsSource = names, SelectedIndex = index };
        box.SelectionChanged += (_, _) => { if (box.SelectedIndex >= 0) chosen(box.SelectedIndex); };
        return box;
    }

    private Slider Slider(double minimum, double maximum, double value, Action<double> changed)
    {
        Slider slider = new()
        {
            Minimum = minimum, Maximum = maximum, Value = value,
            SmallChange = (maximum - minimum) / 20, LargeChange = (maximum - minimum) / 5,
        };
        slider.ValueChanged += (_, e) => Quiet(() => changed(e.NewValue));
        return slider;
    }

    private TextBox Field(string text, Action<string> changed, bool lines = false)
    {
        TextBox box = new()
        {
            Text = text, AcceptsReturn = lines, MinHeight = lines ? 56 : 0,
            TextWrapping = lines ? TextWrapping.Wrap : TextWrapping.NoWrap,
        };
        box.TextChanged += (_, _) => Quiet(() => changed(box.Text));
        return box;
    }

    /// <summary>A swatch and the colour as hex; each colour typed in full is taken.</summary>
    private DockPanel ColorField(Rgba current, Action<Rgba> chosen)
    {
        Border swatch = new()
        {
            Width = 24, Height = 24, CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 8, 0), Background = BrushOf(current),
        };
        swatch.SetResourceReference(Border.BorderBrushProperty, "ControlStrongStrokeColorDefaultBrush");
        TextBox hex = new() { Text = current.Hex, ToolTip = Strings.Inspector_HexHelp, VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(hex, Strings.Background_Color);
        hex.TextChanged += (_, _) =>
        {
            // Left alone while the text is no colour yet, or the one already taken.
            if (ParseHex(hex.Text) is not { } parsed || Same(parsed, current)) return;
            current = parsed;
            swatch.Background = BrushOf(parsed);
            Quiet(() => chosen(parsed));
        };
        return new DockPanel { Children = { swatch, hex } };
    }

    // The names of each enum's members, in the enum's order.
    private static string[] TextStyleNames =>
    [
        Strings.TextStyle_Title, Strings.TextStyle_Caption, Strings.TextStyle_CornerLabel, Strings.TextStyle_Plain,
        Strings.TextStyle_Normal, Strings.TextStyle_Box, Strings.TextStyle_Outline, Strings.TextStyle_SubtitleBox,
    ];

    private static string[] CalloutKindNames =>
    [
        Strings.CalloutKind_Rectangle, Strings.CalloutKind_Ellipse, Strings.CalloutKind_Spotlight,
        Strings.CalloutKind_Arrow, Strings.CalloutKind_NumberBadge, Strings.CalloutKind_Label,
    ];

    private static string[] TextAnimationNames =>
    [
        Strings.TextAnimation_None, Strings.TextAnimation_Typewriter, Strings.TextAnimation_WordsStaggered,
        Strings.TextAnimation_Underline, Strings.TextAnimation_Marker, Strings.TextAnimation_FadePosition,
    ];

    private static string[] AcrossNames => [Strings.Place_Left, Strings.Place_Center, Strings.Place_Right];

    private static string[] UpDownNames => [Strings.Place_Top, Strings.Place_Middle, Strings.Place_Bottom];

    private static string[] CameraShapeNames => [Strings.CameraShape_Circle, Strings.CameraShape_Rounded, Strings.CameraShape_Rectangle];

    private static string[] CaptionStyleNames =>
        [Strings.CaptionStyle_Plain, Strings.CaptionStyle_Bold, Strings.CaptionStyle_Shorts, Strings.CaptionStyle_Karaoke];

    private static string[] CameraLayoutNames => [Strings.CameraLayout_Bubble, Strings.CameraLayout_FullScreen, Strings.CameraLayout_Hidden];

    private static string[] BackgroundKindNames =>
        [Strings.Background_Gradient, Strings.Background_Color, Strings.Inspector_Picture, Strings.Inspector_Blurred];
}
