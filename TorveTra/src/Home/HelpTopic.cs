/*
 * Defines a fixed, ordered catalog of help topics. Each topic has a key, an icon glyph and content
 * blocks that hold resource keys rather than text. Text looks a key up in the app's string
 * resources for the current culture and falls back to the key itself. Title and SearchText are
 * rebuilt from those keys on every read, so they follow whatever culture is set at that moment.
 * SearchText runs each block through BlockTexts, which turns each block kind into the strings it
 * carries.
 */
using System.Collections.Generic;
using System.Linq;

namespace TorveTra.Home;

/// <summary>
/// Key is inserted into derived resource names, so the Key "Zoom" makes Title look up
/// "Help_Zoom_Title".
/// </summary>
public sealed record HelpTopic(string Key, string Glyph, IReadOnlyList<HelpTopic.Block> Blocks)
{
    /// <summary>
    /// Topics and their blocks keep the order written here. That order differs from the numeric
    /// suffixes of some keys: Guides lists P6 before P5, so a suffix is not a position. The Link's
    /// URL is read from Website once, when this static array is built.
    /// </summary>
    public static readonly HelpTopic[] All =
    [
        new("GettingStarted", "\uE734",
        [
            new Paragraph("Help_GettingStarted_P1"),
            new Steps("Help_GettingStarted_S1", "Help_GettingStarted_S2", "Help_GettingStarted_S3", "Help_GettingStarted_S4"),
            new Paragraph("Help_GettingStarted_P3"),
            new Paragraph("Help_GettingStarted_P2")
        ]),

        new("Recording", "\uE7C8",
        [
            new Paragraph("Help_Recording_P1"),
            new Paragraph("Help_Recording_P2"),
            new Paragraph("Help_Recording_P3"),
            new Paragraph("Help_Recording_P4"),
            new Paragraph("Help_Recording_P5"),
            new Paragraph("Help_Recording_P6"),
            new Paragraph("Help_Recording_P7")
        ]),

        new("Guides", "\uE8FD",
        [
            new Paragraph("Help_Guides_P1"),
            new Steps("Help_Guides_S1", "Help_Guides_S2", "Help_Guides_S3"),
            new Paragraph("Help_Guides_P2"),
            new Paragraph("Help_Guides_P3"),
            new Paragraph("Help_Guides_P4"),
            new Paragraph("Help_Guides_P6"),
            new Paragraph("Help_Guides_P5")
        ]),

        new("Zoom", "\uE71E",
        [
            new Paragraph("Help_Zoom_P1"),
            new Points("Help_Zoom_B1", "Help_Zoom_B2", "Help_Zoom_B3", "Help_Zoom_B4"),
            new Paragraph("Help_Zoom_P2"),
            new Paragraph("Help_Zoom_P3")
        ]),

        new("Cursor", "\uE962",
        [
            new Points("Help_Cursor_B1", "Help_Cursor_B2", "Help_Cursor_B3", "Help_Cursor_B4", "Help_Cursor_B5"),
            new Paragraph("Help_Cursor_P1")
        ]),

        new("Camera", "\uE714",
        [
            new Paragraph("Help_Camera_P1"),
            new Paragraph("Help_Camera_P2"),
            new Paragraph("Help_Camera_P3")
        ]),

        new("Sounds", "\uE767",
        [
            new Paragraph("Help_Sounds_P1"),
            new Paragraph("Help_Sounds_P2"),
            new Paragraph("Help_Sounds_P3")
        ]),

        new("Voice", "\uE720",
        [
            new Paragraph("Help_Voice_P1"),
            new Paragraph("Help_Voice_P2")
        ]),

        new("Background", "\uE91B",
        [
            new Paragraph("Help_Background_P1"),
            new Paragraph("Help_Background_P2")
        ]),

        new("Looks", "\uE790",
        [
            new Paragraph("Help_Looks_P1"),
            new Paragraph("Help_Looks_P2"),
            new Paragraph("Help_Looks_P3")
        ]),

        new("Text", "\uE8D2",
        [
            new Paragraph("Help_Text_P1"),
            new Paragraph("Help_Text_P2")
        ]),

        new("Callouts", "\uE70F",
        [
            new Paragraph("Help_Callouts_P1"),
            new Paragraph("Help_Callouts_P2")
        ]),

        new("Captions", "\uE7F0",
        [
            new Paragraph("Help_Captions_P1"),
            new Paragraph("Help_Captions_P2")
        ]),

        new("Trim", "\uE8C6",
        [
            new Paragraph("Help_Trim_P1"),
            new Points("Help_Trim_B1", "Help_Trim_B2", "Help_Trim_B3", "Help_Trim_B4"),
            new Paragraph("Help_Trim_P2"),
            new Paragraph("Help_Trim_P4"),
            new Paragraph("Help_Trim_P3")
        ]),

        new("Hide", "\uED1A",
        [
            new Paragraph("Help_Hide_P1"),
            new Paragraph("Help_Hide_P2"),
            new Paragraph("Help_Hide_P3"),
            new Paragraph("Help_Hide_P4")
        ]),

        new("Export", "\uEDE1",
        [
            new Paragraph("Help_Export_P1"),
            new Paragraph("Help_Export_Versions_P1"),
            new Paragraph("Help_Export_Versions_P2"),
            new Paragraph("Help_Export_P2"),
            new Paragraph("Help_Export_P3"),
            new Paragraph("Help_Export_P4")
        ]),

        new("Projects", "\uE8B7",
        [
            new Paragraph("Help_Projects_P1"),
            new Paragraph("Help_Projects_P2"),
            new Paragraph("Help_Projects_P3"),
            new Paragraph("Help_Projects_P4")
        ]),

        new("Shortcuts", "\uE765",
        [
            new Shortcuts(
                ("Space", "Help_Shortcut_Play"),
                ("Ctrl+B", "Help_Shortcut_Split"),
                ("Delete", "Help_Shortcut_Delete"),
                ("Ctrl+T", "Help_Shortcut_AddText"),
                ("Ctrl+E", "Help_Shortcut_Export"),
                ("Ctrl+Shift+E", "Help_Shortcut_ExportAs"),
                ("Ctrl+Z", "Help_Shortcut_Undo"),
                ("Ctrl+Y", "Help_Shortcut_Redo"),
                ("←, →", "Help_Shortcut_Frame"),
                ("Home, End", "Help_Shortcut_StartEnd"),
                ("Ctrl+Alt+Shift+S", "Help_Shortcut_AddStep"),
                ("Ctrl+,", "Help_Shortcut_Settings"),
                ("F1", "Help_Shortcut_Help")
            )
        ]),

        new("Privacy", "\uE72E",
        [
            new Paragraph("Help_Privacy_P1"),
            new Paragraph("Help_Privacy_P2"),
            new Paragraph("Help_Privacy_SpeechModel"),
            new Paragraph("Help_Privacy_Updates"),
            new Paragraph("Help_Privacy_Count"),
            new Paragraph("Help_Privacy_Review"),
            new Link("Help_PrivacyPolicy", Website.PrivacyPolicy.AbsoluteUri)
        ])
    ];

    /// <summary>
    /// If no resource entry exists for the derived name, the raw key itself is returned as the
    /// title.
    /// </summary>
    public string Title => Text("Help_" + Key + "_Title");

    /// <summary>
    /// For Voice, this joins the title, the Help_Voice_Words text, P1 and P2 with single spaces. A
    /// missing Words entry puts the literal key "Help_Voice_Words" into the search text.
    /// </summary>
    public string SearchText => string.Join(" ",
        new[] { Title, Text("Help_" + Key + "_Words") }
            .Concat(Blocks.SelectMany(BlockTexts)));

    /// <summary>
    /// Maps a block to the localized strings that can be searched. Items within a block keep their
    /// declared order.
    /// </summary>
    private static IEnumerable<string> BlockTexts(Block block)
    {
        switch (block)
        {
            // A paragraph yields one string. Points and Steps yield one string per key.
            case Paragraph paragraph:
                return [Text(paragraph.Key)];
            case Points points:
                return points.Keys.Select(Text);
            case Steps steps:
                return steps.Keys.Select(Text);
            // Only the action descriptions are searchable. The key combinations such as "Ctrl+B"
            // are left out, so they match only if the title or Words text contains them.
            case Shortcuts shortcuts:
                return shortcuts.Items.Select(item => Text(item.Action));
            // Link blocks land here, so neither their label nor their URL adds to search text.
            default:
                return [];
        }
    }

    /// <summary>
    /// A missing entry, or a null Culture that falls back to the current UI culture, still yields a
    /// non-null string: the key itself, never null.
    /// </summary>
    public static string Text(string key)
        => TorveTra.Resources.Strings.ResourceManager.GetString(key, TorveTra.Resources.Strings.Culture)
            ?? key;

    /// <summary>
    /// Any new subtype also needs a case in BlockTexts, or its text will not be searchable.
    /// </summary>
    public abstract record Block;

    public sealed record Paragraph(string Key) : Block;
    public sealed record Points(params string[] Keys) : Block;
    public sealed record Steps(params string[] Keys) : Block;
    /// <summary>
    /// Each pair puts a literal key-combination label shown as written next to a resource key for
    /// the action's description.
    /// </summary>
    public sealed record Shortcuts(params (string Key, string Action)[] Items) : Block;
    public sealed record Link(string Key, string Url) : Block;
}
