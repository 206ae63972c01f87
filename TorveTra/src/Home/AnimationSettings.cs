/*
 * Builds the capture-animation settings: a dropdown of the animations, a live preview with a
 * replay button, and notes. The local Choose function keeps the preview and the reduced-motion
 * note in line with the selected animation and the system's animation setting. It runs once when
 * the controls are built, again when the preview loads, when the selection changes, and when the
 * system setting changes while the preview is loaded. A change of selection is also saved to the
 * shared preferences.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using TorveTra.Animation;
using TorveTra.Foundation;
using TorveTra.Recording;
using TorveTra.Resources;
using SystemParameters = System.Windows.SystemParameters;

namespace TorveTra.Home;

/// <summary>The settings for the capture animation: a chooser and a preview.</summary>
internal static class AnimationSettings
{
    /// <summary>A dropdown of the animations, with none first and a rule before the motions.</summary>
    public static ComboBox Dropdown(CaptureAnimation current)
    {
        // With Tag as the value path, SelectedValue gives the CaptureAnimation stored on the
        // chosen item.
        ComboBox choice = new()
        {
            MinWidth = 200,
            SelectedValuePath = "Tag",
        };
        choice.Items.Add(new ComboBoxItem
        {
            Content = CaptureAnimationTitles.Title(CaptureAnimation.None),
            Tag = CaptureAnimation.None,
        });
        // A rule between the plain option and the motions.
        choice.Items.Add(new ComboBoxItem
        {
            Content = new Separator { Margin = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Stretch },
            IsEnabled = false,
            Focusable = false,
            IsTabStop = false,
            MinHeight = 0,
            Padding = new Thickness(8, 4, 8, 4),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        });
        foreach (CaptureAnimation animation in CaptureMotion.Choices)
        {
            choice.Items.Add(new ComboBoxItem
            {
                Content = CaptureAnimationTitles.Title(animation),
                Tag = animation,
            });
        }
        // This selects the item whose Tag equals current; the separator has no Tag, so it is never
        // matched.
        choice.SelectedValue = current;
        return choice;
    }

    /// <summary>The chooser, the preview with its play button, and the notes below.</summary>
    public static UIElement[] Build()
    {
        Preferences preferences = Preferences.Shared;
        ComboBox choice = Dropdown(preferences.GuideCaptureAnimation);

        AnimationPreview preview = new()
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(16, 16, 16, 0),
        };
        // Replaying restarts the preview from its first frame without changing the selection.
        Button replay = SettingsPages.Button(Strings.Animation_Play, preview.Play);
        replay.HorizontalAlignment = HorizontalAlignment.Center;
        replay.Margin = new Thickness(0, 12, 0, 16);
        StackPanel stage = new();
        stage.Children.Add(preview);
        stage.Children.Add(replay);

        TextBlock reduced = SettingsPages.FooterText(Strings.Animation_ReducedMotion);

        void Choose()
        {
            // With nothing selected, the preview falls back to None.
            CaptureAnimation animation = choice.SelectedValue is CaptureAnimation chosen ? chosen : CaptureAnimation.None;
            bool effects = StepFlight.AnimationEffects();
            // The note shows only when the chosen animation will fade instead of moving under the
            // current effects setting.
            reduced.Visibility = CaptureMotion.Fades(animation, effects) ? Visibility.Visible : Visibility.Collapsed;
            // The preview runs reduced exactly when system animation effects are off.
            preview.Choose(animation, !effects);
        }

        choice.SelectionChanged += (_, _) =>
        {
            // Only a real animation is saved, so a selection without a CaptureAnimation value
            // leaves the preference unchanged.
            if (choice.SelectedValue is CaptureAnimation animation)
            {
                preferences.GuideCaptureAnimation = animation;
            }
            Choose();
        };
        // The effects setting is read again on load, as it may have changed since the controls
        // were built.
        preview.Loaded += (_, _) => Choose();
        PropertyChangedEventHandler system = (_, e) =>
        {
            if (e.PropertyName == nameof(SystemParameters.ClientAreaAnimation))
            {
                // The change is handed to the preview's dispatcher, so Choose updates the controls
                // on their own thread.
                preview.Dispatcher.InvokeAsync(Choose);
            }
        };
        // The static event would keep the preview reachable, so the handler is attached only while
        // the preview is loaded.
        preview.Loaded += (_, _) => SystemParameters.StaticPropertyChanged += system;
        preview.Unloaded += (_, _) => SystemParameters.StaticPropertyChanged -= system;

        // This first call sets the note's visibility before the controls are first shown.
        Choose();
        return
        [
            SettingsPages.Card(SettingsPages.Row(Strings.Animation_AfterCapture, choice)),
            SettingsPages.HeadingText(Strings.Animation_Preview),
            SettingsPages.Card(stage),
            SettingsPages.FooterText(Strings.Animation_Note),
            reduced,
        ];
    }
}
