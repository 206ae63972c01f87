using System;
using System.Windows;
using System.Windows.Media;

namespace TorveTra.Foundation;

/// <summary>
/// The Settings window's palette: a light and a dark colour for each Set* key, put into a
/// resource dictionary as frozen brushes, with some theme keys pointed at the same brushes.
/// An accent set in <see cref="AppAccent"/> overrides the accent keys.
/// </summary>
public static class SettingsPalette
{
    public const string Background = "SetBackground";
    public const string Side = "SetSide";
    public const string Surface = "SetSurface";
    public const string Surface2 = "SetSurface2";
    public const string Text = "SetText";
    public const string Text2 = "SetText2";
    public const string Border = "SetBorder";
    public const string Accent = "SetAccent";
    public const string OnAccent = "SetOnAccent";
    public const string Selected = "SetSelected";
    public const string SwitchOff = "SetSwitchOff";
    /// <summary>The accent's text colour — see <c>AppAccentText</c>.</summary>
    public const string AccentText = "SetAccentText";

    /// <summary>
    /// An accent applied over the palette — or <c>null</c> for the palette's own. Light and
    /// Dark are the accent in each mode; OnLight and OnDark what is drawn on it.
    /// </summary>
    public static (Color Light, Color Dark, Color OnLight, Color OnDark)? AppAccent
    { get; set; }

    /// <summary>The accent's text colour in each mode, or <c>null</c> to use the accent itself.</summary>
    public static (Color Light, Color Dark)? AppAccentText { get; set; }

    /// <summary>
    /// The key's colour under <see cref="AppAccent"/>, or <c>null</c> when none is set or the
    /// key doesn't follow the accent.
    /// </summary>
    private static Color? AppColour(string key, bool dark)
    {
        // Selected runs 16% of the way from Side's colour to the mode's accent.
        static byte Mix(byte under, byte over) =>
            (byte)Math.Round(under + (over - under) * 0.16);

        // Without an accent every key falls back to the table.
        if (AppAccent is not { } orange) return null;
        var accent = dark ? orange.Dark : orange.Light;
        if (key == Accent) return accent;
        // The text colour is read only when an accent is set, and falls back to the accent.
        if (key == AccentText) return (dark ? AppAccentText?.Dark : AppAccentText?.Light) ?? accent;
        if (key == OnAccent) return dark ? orange.OnDark : orange.OnLight;
        if (key != Selected) return null;

        // Side never follows the accent, so this reads the table and can't recurse. Mix example:
        // under 200, over 100 gives 200 - 16 = 184.
        var side = ColourOf(Side, dark);
        return Color.FromRgb(Mix(side.R, accent.R), Mix(side.G, accent.G),
            Mix(side.B, accent.B));
    }

    /// <summary>The key's colour in a mode.</summary>
    public static Color ColourOf(string key, bool dark)
    {
        // The accent's colour takes precedence over the table's.
        if (AppColour(key, dark) is { } set) return set;
        foreach (var (name, light, darkArgb) in Colours)
            if (name == key) return FromArgb(dark ? darkArgb : light);
        // An unknown key throws, with the key as the message.
        throw new ArgumentException(key);
    }

    /// <summary>
    /// Fills a resource dictionary's Set* keys for a mode, each with a frozen brush, and
    /// points the mapped theme keys at the same brushes. A repeat pass rewrites them in place.
    /// </summary>
    public static void Apply(ResourceDictionary resources, bool dark)
    {
        foreach (var (name, light, darkArgb) in Colours)
        {
            var brush = new SolidColorBrush(AppColour(name, dark)
                ?? FromArgb(dark ? darkArgb : light));
            // Frozen brushes can't change afterwards and can be shared across threads.
            brush.Freeze();
            // The indexer replaces an existing entry, so a repeat pass overwrites rather than
            // adds.
            resources[name] = brush;
        }
        // Runs after every Set* key is written, so each source exists; the theme key gets the same
        // brush instance.
        foreach (var (name, source) in Mapped)
            resources[name] = resources[source];
    }

    /// <summary>
    /// The shifts take alpha, red, green and blue from the top byte down; each cast keeps the low
    /// eight bits.
    /// </summary>
    private static Color FromArgb(uint argb) => Color.FromArgb(
        (byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    /// <summary>Each key's light and dark colour, as ARGB.</summary>
    private static readonly (string Name, uint Light, uint Dark)[] Colours =
    [
        (Background, 0xFFF5F5F7, 0xFF1C1C1E),
        (Side, 0xFFEBEBF0, 0xFF232325),
        (Surface, 0xFFFFFFFF, 0xFF2A2A2C),
        (Surface2, 0xFFECECF0, 0xFF38383A),
        (Text, 0xFF1D1D1F, 0xFFF5F5F7),
        (Text2, 0xFF5B5B62, 0xFFA8A8AE),
        (Border, 0xFFD8D8DE, 0xFF424245),
        (Accent, 0xFF0066D6, 0xFF64B0FF),
        (AccentText, 0xFF0066D6, 0xFF64B0FF),
        (OnAccent, 0xFFFFFFFF, 0xFF05172B),
        (Selected, 0xFFC5D6EC, 0xFF2D3A48),
        (SwitchOff, 0xFFA5A5A9, 0xFF6F6F73),
    ];

    /// <summary>Theme resource keys that take the brush of a palette key.</summary>
    private static readonly (string Key, string Set)[] Mapped =
    [
        ("TextFillColorPrimaryBrush", Text), ("TextFillColorSecondaryBrush", Text2),
        ("TextFillColorTertiaryBrush", Text2), ("AccentTextFillColorPrimaryBrush", AccentText),
        ("AccentFillColorDefaultBrush", Accent), ("DividerStrokeColorDefaultBrush", Border),
        ("CardBackgroundFillColorDefaultBrush", Surface), ("CardStrokeColorDefaultBrush", Border),
        ("ControlStrokeColorDefaultBrush", Border),
    ];
}
