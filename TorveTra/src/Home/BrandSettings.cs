/*
 * Adds a Brand page to the settings window and builds the controls that edit the shared brand
 * defaults. Register puts the page's factory into the settings page list once. Each page it
 * creates subscribes to BrandKit.Shared.Changed and rebuilds itself through Build whenever the
 * brand changes. It drops that subscription when unloaded. Colour picks from the palette swatches
 * or the hex box are handed to a caller-supplied callback. A chosen logo file goes to
 * BrandKit.Shared.SetLogo, and a read failure is kept in _problem before the page rebuilds.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using Microsoft.Win32;

using TorveTra.Editor;
using TorveTra.Foundation;
using TorveTra.Model;
using TorveTra.Resources;

using SetPage = TorveTra.Home.SettingsPages;

namespace TorveTra.Home;

/// <summary>
/// The Brand settings page: default background, logo and typeface, applied as the starting
/// brand of each new capture (<see cref="BrandKit"/>).
/// </summary>
public static partial class BrandSettings
{
    /// <summary>
    /// Set by the first Register call, so later calls return early instead of adding a second Brand
    /// entry to ExtraPages.
    /// </summary>
    private static bool s_registered;

    public static void Register()
    {
        if (s_registered) return;
        s_registered = true;
        // The last tuple element is a factory, so each settings window gets its own BrandPage
        // bound to that window.
        SetPage.ExtraPages.Add(("Brand", Strings.Brand_Title, "\uE8EC", w => new BrandPage(w)));
    }

    /// <summary>The colour a brand background starts at: the app's own accent, so the first
    /// switch on produces something that belongs to it.</summary>
    public static readonly Rgba DefaultColor = Rgba.FromHex("#F28522");

    /// <summary>Classic share-tool backgrounds, readable under the headline.</summary>
    private static readonly IReadOnlyList<Rgba> Palette =
    [
        Rgba.FromHex("#F28522"), Rgba.FromHex("#FF3B30"), Rgba.FromHex("#EE5A8F"),
        Rgba.FromHex("#5E5CE6"), Rgba.FromHex("#0A84FF"), Rgba.FromHex("#30D158"),
        Rgba.FromHex("#FFC83D"), Rgba.FromHex("#1E1F24"),
    ];

    private sealed partial class BrandPage : StackPanel
    {
        /// <summary>
        /// The owner window for the logo file dialog.
        /// </summary>
        private readonly Window _window;
        /// <summary>
        /// Message from the last failed logo load. It is cleared before each attempt and set only
        /// in the catch, just before the rebuild.
        /// </summary>
        private string? _problem;

        public BrandPage(Window window)
        {
            _window = window;
            var brand = BrandKit.Shared;
            // BrandKit.Shared outlives the page, so the handler is removed on Unloaded. Otherwise
            // the shared event would keep calling Build on a page that is no longer shown.
            brand.Changed += Build;
            Unloaded += (_, _) => brand.Changed -= Build;
            Build();
        }

        /// <summary>
        /// Builds one labelled row. Current decides which swatch shows its ring and what the hex
        /// box starts with. Chosen receives any colour picked from a swatch or a parsed hex entry.
        /// </summary>
        private static Grid ColorChoice(Rgba current, Action<Rgba> chosen)
        {
            var swatches = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            foreach (var color in Palette)
            {
                var rings = new Grid { Width = 26, Height = 26 };
                var ring = new Ellipse
                {
                    StrokeThickness = 2,
                    Visibility = InspectorPanel.Same(color, current) ? Visibility.Visible : Visibility.Hidden,
                };
                // A resource reference, unlike a fixed brush, follows theme changes while the page
                // is open.
                ring.SetResourceReference(Shape.StrokeProperty, "AccentFillColorDefaultBrush");
                // The ring has no size of its own and stretches to the 26-pixel grid. This
                // 18-pixel disc sits centred inside it, leaving a 4-pixel gap for the selection
                // ring.
                var fill = new Ellipse { Width = 18, Height = 18, Fill = InspectorPanel.BrushOf(color), StrokeThickness = 1 };
                fill.SetResourceReference(Shape.StrokeProperty, "ControlStrongStrokeColorDefaultBrush");
                rings.Children.Add(ring);
                rings.Children.Add(fill);
                var swatch = new Button
                {
                    Content = rings,
                    Style = InspectorPanel.PlainButton,
                    Margin = new Thickness(1, 0, 1, 0),
                    ToolTip = color.Hex,
                };
                AutomationProperties.SetName(swatch, Strings.Background_Color + " " + color.Hex);
                // Each foreach iteration gets its own color variable, so every button reports its
                // own palette entry.
                swatch.Click += (_, _) => chosen(color);
                swatches.Children.Add(swatch);
            }

            var hex = new TextBox
            {
                Text = current.Hex,
                Width = 96,
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = Strings.Inspector_HexHelp,
            };
            AutomationProperties.SetName(hex, Strings.Background_Color);
            // Comparing with current keeps chosen from firing when the box still holds the
            // starting value, for example when focus just passes through it.
            void ApplyHex()
            {
                // Left alone if it isn't a colour yet.
                if (InspectorPanel.ParseHex(hex.Text) is { } parsed && !InspectorPanel.Same(parsed, current))
                    chosen(parsed);
            }
            // Both Enter and leaving the box commit. Text that does not parse yet is ignored
            // rather than reported.
            hex.KeyDown += (_, e) => { if (e.Key == Key.Enter) ApplyHex(); };
            hex.LostKeyboardFocus += (_, _) => ApplyHex();

            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(swatches);
            row.Children.Add(hex);
            return SetPage.Row(Strings.Background_Color, row);
        }

        private void ChooseLogo()
        {
            var picker = new OpenFileDialog
            {
                Title = Strings.Inspector_ChooseLogo,
                Filter = Strings.Inspector_PictureFilter + "|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.ico",
                CheckFileExists = true,
            };
            // A cancelled dialog returns before _problem is touched, so an earlier error message
            // stays as it was.
            if (picker.ShowDialog(_window) != true) return;
            try
            {
                // Cleared first so that a successful load does not leave an older error behind.
                _problem = null;
                BrandKit.Shared.SetLogo(picker.FileName);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                Log.Write(error);
                _problem = error.Message;
                // Rebuilding is what brings the new _problem message onto the page.
                Build();
            }
        }
    }
}
