using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TorveTra.Media;
using TorveTra.Media.Tracking;
using TorveTra.Model;
using TorveTra.Projects;
using TorveTra.Resources;

namespace TorveTra.Editor;

/// <summary>Draws and edits a hide area.</summary>
internal sealed partial class HideAreaDialog : EditorDialog
{
    private readonly EditorModel _model;
    private readonly HideAreaCanvas _canvas;
    private readonly ComboBox _follow;
    private readonly TextBlock _followNote;
    private readonly Slider _strength;
    private readonly StackPanel _times;
    private readonly Button _done;
    private readonly double _time;
    private BlurRegion _region;
    private int _choice;
    private bool _quiet;
    private int _finding;        // finds running: Done waits them out
    private int _asked;          // choices asked so far: only the latest one's find may take

    public BlurRegion Region => _region;
    private RectD Box => new(_canvas.Region.X, _canvas.Region.Y, _canvas.Region.Width, _canvas.Region.Height);

    /// <summary>The region with its area as it stands at this dialog's time.</summary>
    private BlurRegion Shown(BlurRegion region)
    {
        RectD shown = region.AreaAt(_time);
        return region with { X = shown.X, Y = shown.Y, Width = shown.Width, Height = shown.Height };
    }

    private static readonly BlurTarget?[] Choices = { null, BlurTarget.Window, BlurTarget.Face, BlurTarget.Text };
    /// <summary>
    /// Allows .01 at each end, so with a duration of 30 an end of 29.995 still counts as the whole
    /// clip.
    /// </summary>
    private bool IsWhole => _region.Start <= .01 && _region.End >= _model.Project.Duration - .01;

    /// <summary>The anchor sits where the box is. The next edit there should change the anchor, not add a keyframe.</summary>
    private bool AtAnchor => _region.Follow is { } follow && Math.Abs(follow.Anchor.Time - _time) <= .05;

    /// <summary>The playhead's time for the start or the end, with a button to put it there.</summary>
    private void AddTime(string label, double time, string button, Action set)
    {
        _times.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        TextBlock shown = new() { Text = EditorWindow.TimeText(time), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        System.Windows.Documents.Typography.SetNumeralAlignment(shown, System.Windows.FontNumeralAlignment.Tabular);
        _times.Children.Add(shown);
        Button put = new() { Content = button, Margin = new Thickness(0, 0, 20, 0) };
        // The rows are rebuilt after every set, so the shown time is current, and they disappear
        // if the region now covers the whole clip.
        put.Click += (_, _) => { set(); UpdateTimes(); };
        _times.Children.Add(put);
    }

    private void Moved()
    {
        RectD rect = Box;
        // Done needs every find answered and a box at least .005 in each side.
        UpdateDone();
        if (_canvas.IsMouseCaptured) return;                    // still moving: finish the gesture first
        if (_region.Follow is not { } follow)
        {
            _region = _region with { X = rect.X, Y = rect.Y, Width = rect.Width, Height = rect.Height };
        }
        else if (AtAnchor)
        {
            _ = ChooseAsync(Array.IndexOf(Choices, follow.Target), rect, again: true);   // at the anchor: find it again
        }
        else
        {
            _region = _region with { Follow = follow.WithKeyframe(BlurBox.At(_time, rect)) };  // somewhere else: this is where it is from here
        }
    }

    public static void Run(EditorModel model, Window owner, BlurRegion region, bool isNew, bool addKeyframe = false)
    {
        if (model.IsPlaying) model.TogglePlayback();   // stop playback before editing at the playhead
        new HideAreaDialog(model, region, isNew, addKeyframe).ShowOver(owner);
    }

    /// <summary>Hide's follow menu without its window: picks a choice as the menu would, so a test can check the outcome.</summary>
    internal Task ChooseForCheck(BlurTarget? target)
    {
        int index = Array.IndexOf(Choices, target);
        _quiet = true; _follow.SelectedIndex = index; _quiet = false;
        return ChooseAsync(index, Box, again: false);
    }

    internal string FollowNote => _followNote.Text;
    /// <summary>Whether Done is available: every find has answered and there is a region to put.</summary>
    internal bool CanFinish => _done.IsEnabled;

    /// <summary>Done is on once every find has answered and the box is big enough to put.</summary>
    private void UpdateDone() => _done.IsEnabled = _finding == 0 && Box.Width >= .005 && Box.Height >= .005;

    /// <summary>Sets what the area follows from the menu's choice. Asked again, it keeps the followed window and the box as it stands.
    /// When nothing is found, the menu goes back to the previous choice and the note says why.</summary>
    private async Task ChooseAsync(int index, RectD box, bool again = false)
    {
        // A negative index such as -1, or one past the end, wraps or fails the unsigned bound and
        // falls to null, which means the area follows nothing.
        BlurTarget? target = (uint)index < (uint)Choices.Length ? Choices[index] : null;
        int asked = ++_asked;
        BlurBox? anchor = null;
        int? window = null;
        string? note = null;
        switch (target)
        {
            case null:
                _region = _region with { Follow = null, X = box.X, Y = box.Y, Width = box.Width, Height = box.Height };
                Chosen(index, null);
                return;
            case BlurTarget.Window when _model.Windows is null:
                note = Strings.Hide_NoWindowData;
                break;
            case BlurTarget.Window:
                // Asked again, keep the window it follows while that is still there; otherwise the one under the box.
                int? pinned = again ? _region.Follow?.Window : null, picked = pinned is int a && _model.Windows.At(_time)?.Find(a) is not null ? a : _model.Windows.WindowUnder(box, _time);
                if (picked is not { } shot) { note = Strings.Hide_NoWindow; break; }
                window = shot;
                anchor = BlurBox.At(_time, box);
                break;
            case BlurTarget.Face:
                if (!WindowsFaceFinder.IsAvailable) { note = Strings.Hide_FacesUnavailable; break; }
                // This is a count, not a flag, so overlapping finds each keep Done off until the
                // last one has answered.
                _finding++;
                _done.IsEnabled = false;                // no answer on what the box is yet: the end waits for the find
                try
                {
                    IReadOnlyList<RectD>? found = await _model.FacesAtAsync(_time);
                    if (asked != _asked) return;    // a later choice has taken over
                    // Breaking out inside the try still runs the finally, then leaves anchor null,
                    // so the menu reverts below.
                    if (found is null) { note = Strings.Hide_FacesUnavailable; break; }
                    RectD? face = FaceTracker.FaceIn(found, box);
                    if (face is not { } rect) { note = Strings.Hide_NoFace; break; }
                    // Asked again, the box stays as drawn; otherwise it covers the whole head.
                    anchor = BlurBox.At(_time, again ? box : FaceTracker.Head(rect));
                }
                finally
                {
                    // This runs on every way out of the find, including the early breaks and an
                    // exception, so Done is never held off for good.
                    _finding--;
                    UpdateDone();
                }
                break;
            default:
                anchor = BlurBox.At(_time, box);
                break;
        }

        // Nothing was found. The menu goes back to the last choice that took. A following region
        // shows its own area at this time, and a still one keeps the box as drawn.
        if (anchor is not { } here)
        {
            _quiet = true; _follow.SelectedIndex = _choice; _quiet = false;
            if (_region.Follow is not null) _canvas.Region = Shown(_region);
            else _region = _region with { X = box.X, Y = box.Y, Width = box.Width, Height = box.Height };
            _canvas.InvalidateVisual();
            UpdateDone();
            Note(note);
            return;
        }

        RectD area = here.Rect;
        _region = _region with { X = area.X, Y = area.Y, Width = area.Width, Height = area.Height,
            Follow = again && _region.Follow is { } old ? old with { Anchor = here, Window = window } : new BlurFollow { Target = target!.Value, Anchor = here, Window = window } };
        Chosen(index, area);
    }

    /// <summary>Records the choice, puts the box where it settled and updates Done and the note.</summary>
    private void Chosen(int index, RectD? box)
    {
        _choice = index;
        if (box is { } rect)
        {
            _canvas.Region = _canvas.Region with { X = rect.X, Y = rect.Y, Width = rect.Width, Height = rect.Height };
        }

        _canvas.InvalidateVisual();
        UpdateDone();
        Note(null);
    }

    /// <summary>Where this region stands: whether it's keeping up, and what it falls back to if not.</summary>
    private void Note(string? text)
    {
        text ??= _region.Follow is { Target: BlurTarget.Face }
            ? Strings.Hide_FacesLocal
            : _model.LostNote(_region);
        // LostNote can give null, so the text becomes empty and the note is collapsed.
        _followNote.Text = text ?? "";
        _followNote.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Start and end times with buttons to set them to the playhead. Nothing for a region that covers the whole clip.</summary>
    private void UpdateTimes()
    {
        // Called again after each button press, so the old rows go first or they would be doubled.
        _times.Children.Clear();
        _times.Visibility = IsWhole ? Visibility.Collapsed : Visibility.Visible;
        if (IsWhole) return;
        
        AddTime(Strings.Hide_Start, _region.Start, Strings.Inspector_StartAtPlayhead,
            () => _region = _region with { Start = _time });
        AddTime(Strings.Hide_End, _region.End, Strings.Inspector_EndAtPlayhead,
            () => _region = _region with { End = _time });
    }
}
