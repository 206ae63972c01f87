using System;
using System.Windows;
using System.Windows.Media;

namespace TorveTra.Foundation;

/// <summary>
/// One Settings area: a pivot entry and the builder of the page it names.
///
/// <c>Tools</c> builds the page's strip of controls beside its heading, or is <c>null</c>
/// for a page without one. <c>GlyphFont</c>, when set, draws <c>Glyph</c> in that font.
/// <c>FillsPage</c> marks a page that sizes itself to the available height rather than
/// scrolling. <c>Attention</c>, when not <c>null</c>, is a note the entry flags.
/// </summary>
public sealed record SettingsPage(string Id, string Title, string Glyph,
    Func<FrameworkElement> Build, bool FillsPage = false,
    Func<FrameworkElement>? Tools = null, FontFamily? GlyphFont = null, string? Attention = null);
