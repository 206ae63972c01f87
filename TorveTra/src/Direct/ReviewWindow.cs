/*
 * Builds and runs the single "Leave a Review" window, plus the buttons and menu items that open
 * it. ShowSingle keeps at most one window in the static s_shown, and the window's Closed handler
 * clears it. The form starts from the reviewer's saved draft and is checked locally by ReviewRules
 * before it goes to the reviewer. The reply then either replaces the whole content with a thanks
 * panel or shows a status line. Closing without a thanks saves the current fields back as a draft.
 * The command button and menu items read Preferences.Shared.ReviewSent to disable themselves once
 * a review has gone out.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using TorveTra.Foundation;
using TorveTra.Home;
using TorveTra.Resources;
using Button = System.Windows.Controls.Button;
using Orientation = System.Windows.Controls.Orientation;

namespace TorveTra.Direct {
    /// <summary>The "Leave a Review" window: rating, name, text.</summary>
    public sealed class ReviewWindow : Window {

        /// <summary>
        /// The one open review window, or null; ShowSingle reuses it and the window's Closed
        /// handler resets it.
        /// </summary>
        static ReviewWindow? s_shown;

        public static void ShowSingle(Window? owner = null) {
            // When WaitIfClosing returns true, this call ends here; the lambda it receives calls
            // ShowSingle again with the same owner.
            if (WindowClosing.WaitIfClosing(ref s_shown, () => ShowSingle(owner))) return;
            if (s_shown is null) {
                // Once a review is sent, no new window is created; an already open one still
                // reaches the Activate call below.
                if (Preferences.Shared.ReviewSent) return;
                s_shown = new ReviewWindow(DirectApp.Reviews, DirectApp.CurrentVersion, DirectApp.WindowsVersion);
                // Without an explicit owner, the latest app window is used, but only if it is
                // visible and not closing; otherwise the window stands alone with its own taskbar
                // entry and is tracked like a top-level window.
                owner ??= AppWindows.Latest;
                if (owner is not null && owner.IsVisible && !WindowClosing.IsClosingOrClosed(owner)) {
                    s_shown.Owner = owner;
                    s_shown.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    if (AppWindows.Offscreen) AppWindows.PlaceOffscreen(s_shown);
                } else {
                    s_shown.ShowInTaskbar = true;
                    AppWindows.Track(s_shown);
                }
                s_shown.Show();
            }
            // Skipped in offscreen mode so that nothing takes focus.
            if (!AppWindows.Offscreen) s_shown.Activate();
        }

        readonly Reviewer _reviewer;
        readonly Version _app;
        readonly Version _windows;
        /// <summary>
        /// Rating 0 means no rating chosen; 1 to 5 are real ratings.
        /// </summary>
        readonly StarRating _rating = new();
        readonly TextBox _name = new() { FontSize = 14, Padding = new(10, 6, 10, 6) };
        readonly TextBox _text = new() {
            FontSize = 14, Padding = new(10, 8, 10, 8), Height = 144,
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalContentAlignment = VerticalAlignment.Top
        };
        /// <summary>
        /// Live "length/800" counter, refreshed by Count on every text change.
        /// </summary>
        readonly TextBlock _count = Secondary("", 6);
        readonly TextBlock _status = new() {
            FontSize = 14, TextWrapping = TextWrapping.Wrap,
            Margin = new(0, 12, 0, 0), Visibility = Visibility.Collapsed
        };
        readonly ProgressBar _progress = new() {
            IsIndeterminate = true, Width = 48, Height = 4,
            VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 12, 0),
            Visibility = Visibility.Collapsed
        };
        readonly Button _send = new() { Content = Strings.Review_Send, MinWidth = 96, IsDefault = true };
        readonly Button _cancel = new() { Content = Strings.Common_Cancel, MinWidth = 96, Margin = new(8, 0, 0, 0), IsCancel = true };
        /// <summary>
        /// True only while the request is in flight; set and cleared through Busy.
        /// </summary>
        bool _sending;
        /// <summary>
        /// Set by Thank; after that SendAsync does nothing and KeepDraft no longer saves.
        /// </summary>
        bool _done;

        internal ReviewWindow(Reviewer reviewer, Version app, Version windows) {
            SetResourceReference(StyleProperty, typeof(Window));
            Title = Strings.Review_WindowTitle;
            Width = 520;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            UseLayoutRounding = true;

            _reviewer = reviewer;
            _app = app;
            _windows = windows;

            ReviewDraft? draft = reviewer.Draft;
            // Any stored rating outside 1–5 is treated as unrated, e.g. a draft rating of 7 shows
            // as 0.
            _rating.Value = draft?.Rating is >= 1 and <= 5 ? draft.Rating : 0;
            _name.Text = draft?.Name ?? "";
            _text.Text = draft?.Text ?? "";

            _text.TextChanged += (_, _) => Count();
            SpellCheck.SetIsEnabled(_text, true);
            Style accent = Application.Current?.TryFindResource("AccentButtonStyle") as Style;
            if (accent is not null) _send.Style = accent;
            // The button is both default and the Click handler's target, so Enter in the name box
            // also sends; the AcceptsReturn text box keeps Enter for new lines.
            _send.Click += async (_, _) => await SendAsync();
            _cancel.Click += (_, _) => WindowClosing.CloseSafely(this);
            // Assertive live setting makes screen readers announce status changes right away.
            AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Assertive);
            // Runs once here so the counter shows the draft's length before any edit.
            Count();

            var body = new StackPanel { Margin = new(24, 20, 24, 20) };
            body.Children.Add(Heading(Strings.Review_Heading));
            body.Children.Add(Caption(Strings.Review_Rating, _rating, 18));
            body.Children.Add(_rating);
            body.Children.Add(Caption(Strings.Review_Name, _name));
            body.Children.Add(_name);
            body.Children.Add(Caption(Strings.Review_Text, _text));
            body.Children.Add(_text);
            var limits = new DockPanel();
            DockPanel.SetDock(_count, Dock.Right);
            limits.Children.Add(_count);
            // The 20 and 800 here must match the limits used in Problem and Count.
            limits.Children.Add(Secondary(string.Format(Strings.Review_TextLimits, 20, 800), 6));
            body.Children.Add(limits);
            body.Children.Add(Secondary(Strings.Review_Note, 14));
            body.Children.Add(_status);
            Compose(body, _progress, _send, _cancel);
            // Focus goes to the first unfinished part: rating 0 → rating; rating set but name
            // empty → name; both set → text.
            Loaded += (_, _) => FocusOn(_rating.Value != 0 ? (_name.Text.Length != 0 ? _text : _name) : _rating);
            // The ReferenceEquals check leaves s_shown alone if it already points to a newer
            // window.
            Closed += (_, _) => { if (ReferenceEquals(s_shown, this)) s_shown = null; KeepDraft(); };
        }

        /// <summary>A button that opens the review window; stays in sync once the review is sent.</summary>
        public static Button CommandButton(double minWidth = 96) {
            var button = new Button { MinWidth = minWidth };
            void Refresh() {
                bool sent = Preferences.Shared.ReviewSent;
                button.Content = sent ? Strings.Review_Sent : Strings.Review_Write;
                button.IsEnabled = !sent;
                AutomationProperties.SetName(button, (string)button.Content);
            }
            PropertyChangedEventHandler handler = (_, e) => {
                if (e.PropertyName == nameof(Preferences.ReviewSent))
                    button.Dispatcher.BeginInvoke(Refresh);
            };
            button.Click += (_, _) => ShowSingle(Window.GetWindow(button));
            // Removing before adding keeps a button that is loaded again from subscribing twice.
            button.Loaded += (_, _) => { Preferences.Shared.PropertyChanged -= handler; Preferences.Shared.PropertyChanged += handler; Refresh(); };
            // Unsubscribing on unload keeps the long-lived Preferences.Shared from holding the
            // handler and the button it captures.
            button.Unloaded += (_, _) => Preferences.Shared.PropertyChanged -= handler;
            Refresh();
            return button;
        }

        /// <summary>The settings row with the review button.</summary>
        public static Grid SettingsRow() =>
            SettingsPages.Row(Strings.Review_Heading, CommandButton(), Strings.Review_SettingsDetail);

        /// <summary>The menu items for writing a review.</summary>
        public static IEnumerable<MenuItem> MenuItems() {
            // Read once when the items are built; unlike CommandButton, the item does not follow
            // later changes.
            bool sent = Preferences.Shared.ReviewSent;
            var item = new MenuItem {
                Header = sent ? Strings.Review_Sent : Strings.Review_Write,
                IsEnabled = !sent
            };
            item.Click += (_, _) => ShowSingle();
            return [item];
        }

        ReviewDraft Current() => new(_rating.Value, _name.Text, _text.Text);

        internal async Task SendAsync() {
            // Guards against a second click while sending and against resending after the thanks
            // panel is shown.
            if (_sending || _done) return;
            ReviewDraft draft = Current();
            // Local validation runs first; a problem is reported without contacting the reviewer.
            if (ReviewRules.Problem(draft) is { } part) { Problem(part, ""); return; }
            Busy(true);
            Status(Strings.Review_Sending, false);
            ReviewOutcome outcome;
            // Any exception becomes TryLater, so a network or server failure shows the "try later"
            // text.
            try { outcome = await _reviewer.SendAsync(draft, _app, _windows, AppLanguage.Code); } catch (Exception) { outcome = new ReviewOutcome.TryLater(); }
            finally { Busy(false); }
            // Busy(false) has already run in finally, so the inputs are enabled again before an
            // error is shown.
            switch (outcome) {
                case ReviewOutcome.Sent:
                    Thank(Strings.Review_ThanksText);
                    break;
                case ReviewOutcome.AlreadySent:
                    Thank(Strings.Review_AlreadyText);
                    break;
                case ReviewOutcome.Invalid invalid:
                    Problem(invalid.Part, invalid.Field);
                    break;
                case ReviewOutcome.TryLater:
                    Status(Strings.Review_ErrorTryLater, true);
                    break;
                // Any outcome type not listed falls back to the generic server error text.
                default:
                    Status(Strings.Update_ErrorServer, true);
                    break;
            }
        }

        /// <summary>
        /// Maps a failing part to its message and the input that should receive focus. An unknown
        /// part shows the server-supplied field name and moves focus nowhere. The 2–60 and 20–800
        /// limits are written into the messages.
        /// </summary>
        void Problem(ReviewField part, string field) {
            (string Message, UIElement? Target) problem = part switch {
                ReviewField.Rating => (Strings.Review_ErrorRating, _rating),
                ReviewField.Name => (string.Format(Strings.Review_ErrorName, 2, 60), _name),
                ReviewField.Text => (string.Format(Strings.Review_ErrorText, 20, 800), _text),
                _ => (string.Format(Strings.Review_ErrorField, field), null)
            };
            Status(problem.Message, true);
            if (problem.Target is not null) FocusOn(problem.Target);
        }

        void Status(string text, bool error) {
            _status.Text = text;
            // The resource reference switches between the critical and secondary theme brushes and
            // follows theme changes.
            _status.SetResourceReference(TextBlock.ForegroundProperty, error ? "SystemFillColorCriticalBrush" : "TextFillColorSecondaryBrush");
            _status.Visibility = Visibility.Visible;
        }

        void Busy(bool busy) {
            _sending = busy;
            // Cancel stays enabled while busy, so the window can still be closed during a send.
            _rating.IsEnabled = _name.IsEnabled = _text.IsEnabled = _send.IsEnabled = !busy;
            _progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        }

        void Count() {
            // Counts the cleaned text through ReviewRules.Length rather than the raw string
            // length, so the number matches what validation measures.
            int length = ReviewRules.Length(ReviewRules.CleanText(_text.Text));
            // Culture-aware formatting, e.g. 812 characters gives "812/800", which the next step
            // colours as critical because it exceeds 800.
            _count.Text = string.Create(System.Globalization.CultureInfo.CurrentCulture,
                                        $"{length}/{800}");
            _count.SetResourceReference(TextBlock.ForegroundProperty,
                                        length > 800 ? "SystemFillColorCriticalBrush" : "TextFillColorSecondaryBrush");
        }

        /// <summary>
        /// Replaces the whole window content, form included, with a thanks heading, the given text
        /// and one Close button. It is set both default and cancel so Enter and Escape both close.
        /// </summary>
        void Thank(string text) {
            // Must be set before anything else so that KeepDraft skips saving once the window
            // closes.
            _done = true;
            var section = new StackPanel { Margin = new(24, 20, 24, 24) };
            section.Children.Add(Heading(Strings.Review_ThanksTitle));
            section.Children.Add(new TextBlock {
                Text = text, FontSize = 14, TextWrapping = TextWrapping.Wrap,
                Margin = new(52, 4, 0, 0)
            });
            var close = new Button { Content = Strings.Common_Close, MinWidth = 96, IsDefault = true, IsCancel = true };
            Style accent = Application.Current?.TryFindResource("AccentButtonStyle") as Style;
            if (accent is not null) close.Style = accent;
            close.Click += (_, _) => WindowClosing.CloseSafely(this);
            Compose(section, close);
            FocusOn(close);
        }

        /// <summary>
        /// Stores the fields as a draft unless the review was accepted.
        /// </summary>
        void KeepDraft() { if (!_done) _reviewer.Keep(Current()); }
        /// <summary>
        /// No-op in offscreen mode so hidden windows never take focus.
        /// </summary>
        static void FocusOn(UIElement element) { if (!AppWindows.Offscreen) element.Focus(); }

        /// <summary>Fills this window's fields from a draft.</summary>
        internal void Fill(ReviewDraft draft) {
            // Unlike the constructor, the rating is assigned as given, without limiting it to 0–5.
            _rating.Value = draft.Rating;
            _name.Text = draft.Name;
            _text.Text = draft.Text;
        }

        /// <summary>The status text (empty while hidden).</summary>
        internal string StatusText => _status.Visibility == Visibility.Visible ? _status.Text : "";
        /// <summary>The character count.</summary>
        internal string CountText => _count.Text;
        /// <summary>Whether the thanks panel is showing.</summary>
        internal bool Thanked => _done;

        /// <summary>
        /// The footer is added first and docked to the bottom, so the scrolling body, as the last
        /// child, fills the remaining space. The footer's background is a mostly transparent grey.
        /// </summary>
        void Compose(UIElement body, params UIElement[] buttons) {
            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            foreach (UIElement button in buttons) row.Children.Add(button);
            var footer = new Border {
                Child = row, Padding = new(24, 16, 24, 16),
                Background = new SolidColorBrush(Color.FromArgb(18, 128, 128, 128))
            };
            var content = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(footer, Dock.Bottom);
            content.Children.Add(footer);
            content.Children.Add(WindowFit.Scrolling(body));
            Content = content;
        }

        static Grid Heading(string text) {
            var grid = new Grid();
            // The auto column takes the 40-pixel logo; the star column gives the title the rest of
            // the width to wrap in.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            var logo = AppIcons.LogoImage(40);
            logo.Margin = new(0, 0, 12, 0);
            grid.Children.Add(logo);
            var title = new TextBlock {
                Text = text, FontSize = 20, FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(title, 1);
            grid.Children.Add(title);
            return grid;
        }

        static TextBlock Caption(string text, FrameworkElement input, double top = 14) {
            var label = new TextBlock { Text = text, FontSize = 14, Margin = new(0, top, 0, 6) };
            // Links the input to its visible caption and gives it the same accessible name.
            AutomationProperties.SetLabeledBy(input, label);
            AutomationProperties.SetName(input, text);
            return label;
        }

        static TextBlock Secondary(string text, double top) {
            var label = new TextBlock {
                Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap,
                Margin = new(0, top, 0, 0)
            };
            label.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            return label;
        }
    }
}
