/*
 * Shows a card that lists the pauses and filler words the editor model finds, lets each be heard
 * or removed, and offers caption creation while the style has no captions. The constructor builds
 * a header and threshold slider once, then subscribes to the model's style and speech events.
 * Those events, the slider and a finished audio measurement all call Refresh, which folds bursts
 * into one background dispatcher call to RefreshNow. RefreshNow may start a single audio
 * measurement, recomputes Items, and has Build clear and refill only the body. Close must be
 * called to unsubscribe; afterwards refreshes do nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using TorveTra.Foundation;
using TorveTra.Model;
using TorveTra.Resources;

namespace TorveTra.Editor;

/// <summary>
/// The pause and captions panel: quiet stretches and filler words the speech
/// finder heard, each with buttons to hear and remove it, then one that makes
/// captions of the transcript.
/// </summary>
public sealed class PausesPanel : Border
{
    /// <summary>The speech finder's findings; the remove-all button removes these.</summary>
    public IReadOnlyList<SpeechTrim> Items { get; private set; } = Array.Empty<SpeechTrim>();

    /// <summary>The panel is going.</summary>
    public event Action? Closed;

    private readonly EditorModel _model;
    /// <summary>
    /// The only part rebuilt on each refresh; the header and threshold row above it keep their
    /// state.
    /// </summary>
    private readonly StackPanel _body = new();
    /// <summary>
    /// _measuring marks an audio load in flight, _closed stops all later work, and _pending marks a
    /// rebuild already queued on the dispatcher.
    /// </summary>
    private bool _measuring, _closed, _pending;
    /// <summary>
    /// Once set, this keeps the measurement from being retried for the life of this panel and is
    /// shown in place of the lists.
    /// </summary>
    private string? _measureError;

    public PausesPanel(EditorModel model)
    {
        _model = model;
        Padding = new Thickness(12, 8, 12, 10);
        CornerRadius = new CornerRadius(6);
        BorderThickness = new Thickness(1);
        Margin = new Thickness(0, 0, 0, 8);
        SetResourceReference(BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
        SetResourceReference(BorderBrushProperty, "CardStrokeColorDefaultBrush");
        AutomationProperties.SetName(this, Strings.Pauses_Title);
        var stack = new StackPanel();
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        Button close = new()
        {
            Content = "\uE711",
            ToolTip = Strings.Common_Close,
            Width = 28,
            Height = 26,
            FontSize = 11,
        };
        close.SetResourceReference(StyleProperty, "GlyphButton");
        AutomationProperties.SetName(close, Strings.Common_Close);
        close.Click += (_, _) => Close();
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(new TextBlock
        {
            Text = Strings.Pauses_Title,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        });
        stack.Children.Add(header);
        stack.Children.Add(ThresholdRow());
        stack.Children.Add(_body);
        Child = stack;
        // These handlers keep the panel reachable from the model until Close removes them.
        model.StyleChanged += Refresh;
        model.SpeechChanged += Refresh;
        // The first build runs synchronously, so the card has content as soon as it is added.
        RefreshNow();
    }

    /// <summary>The panel is going away; it stops listening.</summary>
    public void Close()
    {
        // Repeat calls return here, so Closed is raised at most once.
        if (_closed) return;
        _closed = true;
        _model.StyleChanged -= Refresh;
        _model.SpeechChanged -= Refresh;
        Closed?.Invoke();
    }

    public bool IsClosed => _closed;

    /// <summary>Something changed; the panel is rebuilt on the UI thread.</summary>
    public void Refresh()
    {
        if (_closed || _pending) return;
        _pending = true;
        // The flag is cleared before rebuilding, so a change that arrives during RefreshNow queues
        // one more pass. For example, three events before the dispatcher runs give a single
        // rebuild.
        Dispatcher.BeginInvoke(() => { _pending = false; RefreshNow(); }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Synchronous; it touches UI elements, so it must run on the panel's dispatcher thread.
    /// </summary>
    internal void RefreshNow()
    {
        if (_closed) return;
        // Whether captions exist decides which sections Build shows and whether measuring may
        // start.
        bool captions = _model.Style.Captions.Count > 0;
        // Audio is measured at most once at a time, and only when there are no captions, no
        // analysis yet, no earlier failed load, and the recording has voice.
        if (!captions && _model.AudioAnalysisIfMeasured is null && _model.HasVoice && !_measuring && _measureError is null)
        {
            // The flag is set before the call, so a Refresh raised while the load runs cannot
            // start a second one.
            _measuring = true;
            _ = MeasureAsync();
        }
        // While measuring without captions, an empty list keeps stale rows away and leaves the
        // remove-all button disabled.
        Items = _measuring && !captions ? new List<SpeechTrim>() : _model.FindSpeechTrims();
        Build(captions);
    }

    private async Task MeasureAsync()
    {
        // A load that fails or finds no readable sound is not tried again; the panel says why.
        try { if (await _model.LoadAudioAnalysisAsync() is null) _measureError = Strings.Editor_NoSoundForPauses; }
        catch (Exception e) { _measureError = e.Message; }
        finally
        {
            // The continuation resumes on the UI thread that started it, so these fields are only
            // touched there; Refresh then rebuilds with the result or the error.
            _measuring = false;
            Refresh();
        }
    }

    /// <summary>
    /// The first matching state wins: listening, then a load error, then no voice, then the found
    /// lists. The caption controls and remove-all button follow in every case.
    /// </summary>
    private void Build(bool captions)
    {
        _body.Children.Clear();
        if (_measuring && !captions)
        {
            _body.Children.Add(Progress(null, Strings.Pauses_Listening));
        }
        else if (!captions && _measureError is not null)
        {
            _body.Children.Add(Note(_measureError));
        }
        else if (!captions && !_model.HasVoice)
        {
            _body.Children.Add(Note(Strings.Editor_NoSoundForPauses));
        }
        else
        {
            _body.Children.Add(Summary());
            var pauses = Items.Where(i => i.IsPause).ToList();
            if (pauses.Count > 0)
            {
                _body.Children.Add(Heading(Strings.Pauses_Pauses));
                foreach (var item in pauses) _body.Children.Add(Row(item));
            }
            var fillers = Items.Where(i => !i.IsPause).ToList();
            // With no captions or while captions are being made, the fillers heading stays even
            // when empty, since fillers come from the transcript the caption controls below
            // produce.
            if (fillers.Count > 0 || !captions || _model.IsMakingCaptions)
            {
                _body.Children.Add(Heading(Strings.Pauses_Fillers));
                foreach (var item in fillers) _body.Children.Add(Row(item));
            }
        }
        // The caption controls appear only while the style has no captions or a caption job runs.
        if (!captions || _model.IsMakingCaptions) MakeCaptions();
        Button remove = new()
        {
            Content = Strings.Pauses_RemoveAll,
            IsEnabled = Items.Count > 0,
            Margin = new Thickness(0, 8, 0, 4),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        };
        // If the resource is missing, the button keeps its default style.
        if (System.Windows.Application.Current.TryFindResource("AccentButtonStyle") is Style accent) remove.Style = accent;
        AutomationProperties.SetName(remove, Strings.Pauses_RemoveAll);
        // Items is read at click time, which is the list shown, because each rebuild replaces this
        // button.
        remove.Click += (_, _) => _model.RemoveSpeechTrims(Items);
        _body.Children.Add(remove);
        _body.Children.Add(Note(Strings.Pauses_FooterLanguage));
        _body.Children.Add(Note(Strings.Pauses_FooterCuts));
    }

    /// <summary>
    /// Builds the threshold row once. The slider snaps to 0.1 steps from 0.3 to 3 seconds. Each
    /// change updates the label, stores the shared preference and asks for a rebuild. Dragging from
    /// 0.5 to 0.8 fires several changes, but Refresh folds them into one rebuild.
    /// </summary>
    private StackPanel ThresholdRow()
    {
        double threshold = Preferences.Shared.PauseThreshold;
        TextBlock label = new()
        {
            Text = Seconds(threshold),
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 40,
            TextAlignment = TextAlignment.Right,
            TextWrapping = TextWrapping.NoWrap,
        };
        Typography.SetNumeralAlignment(label, FontNumeralAlignment.Tabular);
        Slider slider = new()
        {
            Minimum = 0.3,
            Maximum = 3,
            Value = threshold,
            TickFrequency = 0.1,
            IsSnapToTickEnabled = true,
            SmallChange = 0.1,
            LargeChange = 0.5,
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(slider, Strings.Pauses_LongerThan);
        slider.ValueChanged += (_, e) =>
        {
            label.Text = Seconds(e.NewValue);
            Preferences.Shared.PauseThreshold = e.NewValue;
            Refresh();
        };
        DockPanel panel = new();
        DockPanel.SetDock(label, Dock.Right);
        panel.Children.Add(label);
        panel.Children.Add(new TextBlock
        {
            Text = Strings.Pauses_LongerThan,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 8, 0),
        });
        StackPanel stack = new() { Margin = new Thickness(0, 2, 0, 4) };
        stack.Children.Add(panel);
        stack.Children.Add(slider);
        return stack;
    }

    /// <summary>
    /// Zero items give the none-found text, one gives the singular form, more give the plural with
    /// the count, e.g. 3 gives the plural text filled with 3.
    /// </summary>
    private TextBlock Summary() => new()
    {
        Text = Items.Count == 0 ? Strings.Pauses_NoneFound : string.Format(
            CultureInfo.CurrentCulture,
            Items.Count == 1 ? Strings.Pauses_FoundOne : Strings.Pauses_FoundOther, Items.Count),
        Margin = new Thickness(0, 4, 0, 2),
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>One row: what it is and where, then buttons to hear it and to remove it.</summary>
    private Grid Row(SpeechTrim item)
    {
        // Pauses show their length, filler words their text and start, which is mapped through the
        // edits to the output timeline before it is formatted.
        string what = item.IsPause
            ? string.Format(CultureInfo.CurrentCulture, Strings.Pauses_PauseOf, Seconds(item.Length))
            : string.Format(CultureInfo.CurrentCulture, Strings.Pauses_FillerAt, item.Text, EditorWindow.TimeText(_model.Edits.OutputTime(item.Start)));
        // The row's Tag carries the item it stands for.
        Grid row = new() { Margin = new Thickness(0, 3, 0, 3), Tag = item };
        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        TextBlock name = new()
        {
            Text = what,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        Typography.SetNumeralAlignment(name, FontNumeralAlignment.Tabular);
        row.Children.Add(name);
        StackPanel actions = new()
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 2, 0, 0),
        };
        // The accessible names add the row's text, so a screen reader can tell apart the otherwise
        // identical buttons on each row.
        actions.Children.Add(Small(Strings.Pauses_Preview, Strings.Pauses_Preview + ": " + what,
            () => _model.PlaySpan(item.Start, item.End)));
        actions.Children.Add(Small(Strings.Pauses_Remove, Strings.Pauses_Remove + ": " + what,
            () => _model.RemoveSpeechTrims([item])));
        // The buttons sit on the second grid row, under the description.
        Grid.SetRow(actions, 1);
        row.Children.Add(actions);
        return row;
    }

    private void MakeCaptions()
    {
        // While a caption job runs, only its progress and a cancel button are shown, not the
        // options.
        if (_model.IsMakingCaptions)
        {
            _body.Children.Add(Progress(_model.CaptionProgress, _model.CaptionStage ?? Strings.Pauses_Listening,
                () => _model.CancelCaptions()));
            return;
        }
        _body.Children.Add(Note(Strings.Pauses_NoCaptions));
        IReadOnlyList<string> languages = SpeechLanguages.All;
        ComboBox languageBox = new() { MinWidth = 140 };
        foreach (string code in languages) languageBox.Items.Add(SpeechLanguages.Name(code));
        // A language missing from the list gives IndexOf -1, and Math.Max turns that into the
        // first entry. The index is set before the handler is attached, so it is not written back.
        languageBox.SelectedIndex = Math.Max(0, languages.ToList().IndexOf(_model.CaptionLanguage));
        AutomationProperties.SetName(languageBox, Strings.Captions_Language);
        languageBox.SelectionChanged += (_, _) =>
        {
            // Guards against an index of -1 when nothing is selected.
            if (languageBox.SelectedIndex >= 0) _model.CaptionLanguage = languages[languageBox.SelectedIndex];
        };
        DockPanel language = new() { Margin = new Thickness(0, 2, 0, 4) };
        DockPanel.SetDock(languageBox, Dock.Right);
        language.Children.Add(languageBox);
        language.Children.Add(new TextBlock { Text = Strings.Captions_Language, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        _body.Children.Add(language);
        // When no speech model has been chosen yet, a note gives the name and size of the one that
        // will be downloaded.
        if (!EditorModel.HasChosenModel)
        {
            SpeechModel model = EditorModel.ChosenModel;
            _body.Children.Add(Note(string.Format(CultureInfo.CurrentCulture, Strings.Captions_WillDownload, model.Name, model.Megabytes)));
        }
        Button create = new()
        {
            Content = Strings.Captions_Create,
            IsEnabled = _model.HasVoice,
            Margin = new Thickness(0, 2, 0, 4),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        };
        // The task is not awaited; progress and errors reach the panel through the model's state
        // on later rebuilds.
        create.Click += (_, _) => _ = _model.CreateCaptionsAsync(true);
        _body.Children.Add(create);
        // The last caption error, if any, stays visible below the create button.
        if (_model.CaptionError is { } error) _body.Children.Add(Note(error));
    }

    /// <summary>
    /// A null value gives an indeterminate bar. Otherwise it is a fraction from 0 to 1, e.g. 0.25
    /// fills a quarter. The cancel button appears only when an action is given.
    /// </summary>
    private static StackPanel Progress(double? value, string stage, Action? cancel = null)
    {
        StackPanel stack = new() { Margin = new Thickness(0, 4, 0, 4) };
        DockPanel row = new();
        if (cancel is not null)
        {
            Button cancelButton = new() { Content = Strings.Common_Cancel, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(8, 3, 8, 4) };
            cancelButton.Click += (_, _) => cancel();
            DockPanel.SetDock(cancelButton, Dock.Right);
            row.Children.Add(cancelButton);
        }
        ProgressBar bar = new()
        {
            Minimum = 0,
            Maximum = 1,
            Height = 6,
            VerticalAlignment = VerticalAlignment.Center,
            IsIndeterminate = value is null,
            Value = value ?? 0,
        };
        AutomationProperties.SetName(bar, stage);
        row.Children.Add(bar);
        stack.Children.Add(row);
        stack.Children.Add(new TextBlock { Text = stage, FontSize = 12, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap });
        return stack;
    }

    private static TextBlock Heading(string text) => new()
    {
        Text = text,
        FontWeight = FontWeights.SemiBold,
        FontSize = 12,
        Margin = new Thickness(0, 8, 0, 2),
    };

    private static TextBlock Note(string text)
    {
        TextBlock note = new()
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Margin = new Thickness(0, 4, 0, 2),
        };
        // A resource reference, so the colour follows theme changes.
        note.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        return note;
    }

    private static Button Small(string text, string name, Action action)
    {
        Button button = new()
        {
            Content = text,
            Margin = new Thickness(6, 0, 0, 0),
            Padding = new Thickness(8, 3, 8, 4),
            FontSize = 12,
        };
        AutomationProperties.SetName(button, name);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>A length in seconds, with one decimal.</summary>
    public static string Seconds(double value)
        => string.Format(CultureInfo.CurrentUICulture, Strings.Pauses_Seconds, value.ToString("0.0", CultureInfo.CurrentUICulture));
}
