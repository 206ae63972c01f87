using System;
using System.Windows;
using System.Windows.Controls;
using TorveTra.Model;
using TorveTra.Resources;

namespace TorveTra.Editor;

/// <summary>The dialog's making: the frame at the playhead with the area on it, what the area follows, its times, and Done.</summary>
internal sealed partial class HideAreaDialog
{
    internal HideAreaDialog(EditorModel model, BlurRegion region, bool isNew, bool addKeyframe) : base(Strings.Hide_Title, 800)
    {
        _model = model;
        _time = model.SourceTime;
        _region = region;
        _canvas = new HideAreaCanvas { Aspect = model.Project.PixelSize.Width / Math.Max(model.Project.PixelSize.Height, 1) };
        _canvas.Region = Shown(region);
        // Asked for a keyframe here, the area as it shows now is placed at this time unless the anchor already is.
        if (addKeyframe && region.Follow is { } follow && !AtAnchor)
            _region = region with { Follow = follow.WithKeyframe(BlurBox.At(_time, region.AreaAt(_time))) };
        Hint(Strings.Hide_Hint);
        Body.Children.Add(_canvas);

        _follow = new ComboBox { MinWidth = 200, Margin = new Thickness(8, 0, 0, 0) };
        foreach (string choice in new[] { Strings.Hide_FollowNothing, Strings.Hide_FollowWindow, Strings.Hide_FollowFace, Strings.Hide_FollowText })
            _follow.Items.Add(choice);
        _choice = Math.Max(0, Array.IndexOf(Choices, region.Follow?.Target));
        _follow.SelectedIndex = _choice;
        System.Windows.Automation.AutomationProperties.SetName(_follow, Strings.Hide_Follow);
        _follow.SelectionChanged += (_, _) => { if (!_quiet) _ = ChooseAsync(_follow.SelectedIndex, Box); };
        StackPanel row = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        row.Children.Add(new TextBlock { Text = Strings.Hide_Follow, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(_follow);
        Body.Children.Add(row);

        _strength = new Slider { Minimum = 0.005, Maximum = 0.06, Value = _region.Strength, Width = 200, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        System.Windows.Automation.AutomationProperties.SetName(_strength, Strings.Hide_Strength);
        _strength.ValueChanged += (_, e) => _region = _region with { Strength = e.NewValue };
        StackPanel strength = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        strength.Children.Add(new TextBlock { Text = Strings.Hide_Strength, VerticalAlignment = VerticalAlignment.Center });
        strength.Children.Add(_strength);
        Body.Children.Add(strength);

        _followNote = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        _followNote.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        Body.Children.Add(_followNote);
        _times = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        Body.Children.Add(_times);

        FooterButton(Strings.Common_Cancel, Close, false, true);
        _done = FooterButton(Strings.Dialog_Done, () =>
        {
            _model.SaveBlur(_region);
            if (isNew) _model.SelectedItemId = _region.Id;
            Finish();
        }, isDefault: true);
        _canvas.Changed += Moved;
        Note(null);
        UpdateTimes();
        Loaded += async (_, _) => _canvas.Frame = await EditorCommands.RawFrameAsync(model, _time, 1600);
    }
}
