/*
 * Builds the shared window layout for editor dialogs: a wrapping title and the content stacked in
 * Body, with a footer docked below holding a left and a right row of buttons. Subclasses fill Body
 * through Hint, Switch and their own controls, add buttons through FooterButton and call Finish to
 * close. ShowOver marks the dialog modal before ShowDialog, and Finish reads that flag to choose
 * between setting DialogResult and closing directly. ShowForCheck never sets the flag.
 */
namespace TorveTra.Editor;

using System.Runtime.InteropServices;
using TorveTra.Foundation;
using TorveTra.Resources;

// A plain skeleton for the dialogs in the editor: a header, then the body, with
// left and right buttons in the footer.
internal abstract class EditorDialog : System.Windows.Window {
    protected readonly System.Windows.Controls.StackPanel Body = new() {Margin = new(24, 18, 24, 18)};
    private readonly System.Windows.Controls.StackPanel _left = new() {Orientation = System.Windows.Controls.Orientation.Horizontal};

    private readonly System.Windows.Controls.StackPanel _right = new() {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };

    private bool _modal;

    protected EditorDialog(string title, double width) {
        // Takes the application's implicit Window style through its type key, so dialogs follow
        // the app's theme.
        SetResourceReference(StyleProperty, typeof(System.Windows.Window));
        Title = title;
        Width = width;
        // The caller fixes the width; the height grows with the content.
        SizeToContent = System.Windows.SizeToContent.Height;
        ResizeMode = System.Windows.ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
        UseLayoutRounding = true;
        Body.Children.Add(new System.Windows.Controls.TextBlock {
                Text = title,
                FontSize = 20,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Margin = new(0, 0, 0, 6),
                TextWrapping = System.Windows.TextWrapping.Wrap
            });
        System.Windows.Controls.DockPanel footerContent = new();
        System.Windows.Controls.DockPanel.SetDock(_left, System.Windows.Controls.Dock.Left);
        footerContent.Children.Add(_left);
        footerContent.Children.Add(_right);
        System.Windows.Controls.Border footer = new() {
                Child = footerContent,
                Padding = new(24, 14, 24, 14),
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(0x12, 0x80, 0x80, 0x80))
            };
        // The footer is added before the body, so the body is the dock panel's last child and
        // fills the space above the footer.
        System.Windows.Controls.DockPanel.SetDock(footer, System.Windows.Controls.Dock.Bottom);
        System.Windows.Controls.DockPanel root = new() {LastChildFill = true};
        root.Children.Add(footer);
        root.Children.Add(WindowFit.Scrolling(Body));
        Content = root;
    }

    // A sentence under the title, above whatever the body holds.
    protected System.Windows.Controls.TextBlock Hint(string text) {
        System.Windows.Controls.TextBlock hint = new() {
                Text = text, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new(0, 0, 0, 12)
            };
        hint.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        Body.Children.Add(hint);
        return hint;
    }

    protected System.Windows.Controls.Button FooterButton(string text, System.Action action,
        bool isDefault = false, bool isCancel = false, bool left = false) {
        // Left-row buttons get their gap on the right and right-row buttons on the left, so the
        // spacing falls between buttons in each row.
        System.Windows.Controls.Button button = new() {
                Content = text,
                MinWidth = 96,
                Margin = left ? new(0, 0, 8, 0) : new(8, 0, 0, 0),
                IsDefault = isDefault,
                IsCancel = isCancel
            };
        // Only the default button takes the accent style, and only if the application defines it.
        if (isDefault && System.Windows.Application.Current.TryFindResource("AccentButtonStyle") is System.Windows.Style accent) {
            button.Style = accent;
        }

        button.Click += (_, _) => action();
        (left ? _left : _right).Children.Add(button);
        return button;
    }

    // A modal dialog closes with true; a check's never went modal, so it is only
    // taken away rather than handed to ShowDialog's rules.
    protected void Finish() {
        // In a modal dialog, setting DialogResult also closes the window.
        if (_modal) {
            DialogResult = true;
            return;
        }

        WindowClosing.CloseSafely(this);
    }

    public bool ShowOver(System.Windows.Window owner) {
        // In an offscreen check nothing is shown and the result is false, as if the dialog were
        // cancelled.
        if (AppWindows.Offscreen) {
            Log.Write($"Dialog not shown in a check: {Title}");
            return false;
        }

        // The parent may have closed while a menu item from it was still live.
        if (!WindowClosing.IsClosingOrClosed(owner)) {
            Owner = owner;
        }

        // Set before ShowDialog, so a Finish run inside the modal loop takes the DialogResult
        // path.
        _modal = true;
        return ShowDialog() == true;
    }

    // Put offscreen before it is ever shown.
    public void ShowForCheck() {
        // Shown without ShowDialog, so _modal stays false and Finish closes the window directly.
        AppWindows.PlaceOffscreen(this);
        Show();
    }

    // A toggle switch with its label before it.
    protected static System.Windows.Controls.StackPanel Switch(string title, bool value,
        System.Action<bool> changed) {
        // IsChecked is set before the handlers are attached, so the starting value does not call
        // changed.
        System.Windows.Controls.CheckBox box = new() {IsChecked = value, Margin = new(8, 0, 0, 0)};
        if (System.Windows.Application.Current.TryFindResource("ToggleSwitch") is System.Windows.Style style) {
            box.Style = style;
        }

        System.Windows.Automation.AutomationProperties.SetName(box, title);
        box.Checked += (_, _) => changed(true);
        box.Unchecked += (_, _) => changed(false);
        System.Windows.Controls.StackPanel row = new() {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        row.Children.Add(new System.Windows.Controls.TextBlock {
            Text = title, VerticalAlignment = System.Windows.VerticalAlignment.Center
        });
        row.Children.Add(box);
        return row;
    }
}
