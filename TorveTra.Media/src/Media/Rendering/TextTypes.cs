using System.Collections.Concurrent;
using System.Text.Json;
using TorveTra.Model;
using SkiaSharp;

namespace TorveTra.Media.Rendering;

/// <summary>
/// Words can carry their own highlight, fill/outline style, font and animation — a small per-word language
/// layered on the layout’s own <see cref="TextStyle"/>, so one block can mix all of these without a paragraph each.
/// <see cref="HighlightColor"/> defaults to amber; <see cref="Kinetic"/> overrides the style’s
/// per-backend rule for that one word.
/// </summary>
public readonly record struct TextExtra
{
    /// <summary>
    /// A user-declared parameterless constructor runs for `new TextExtra()` but not for
    /// `default(TextExtra)`, which leaves HighlightColor all zero, so a defaulted value carries a
    /// transparent highlight.
    /// </summary>
    public TextExtra()
    {
        HighlightColor = new Rgba(1d, 0.82, 0.1, 1d);
    }

    /// <summary>
    /// Start and Length index into the word's own string; null means the word has no highlight
    /// span.
    /// </summary>
    public (int Start, int Length)? Highlight { get; init; }
    public Rgba HighlightColor { get; init; }
    public bool Outlined { get; init; }
    public bool Plain { get; init; }
    /// <summary>
    /// Null keeps the layout style's font for this word.
    /// </summary>
    public string? FontFamily { get; init; }
    /// <summary>
    /// Null leaves the style's per-backend rule in charge of this word.
    /// </summary>
    public TextKinetic? Kinetic { get; init; }
}

/// <summary>
/// A positioned glyph from <see cref="CanvasTextEngine"/>: horizontal is the layout advance, vertical comes
/// from the engine’s per-cluster bounds. Used directly on the legacy backend and as the per-letter unit of
/// the kinetic backend — which is why the colour tints layer on top at draw time rather than changing Image.
/// </summary>
/// <param name="Word">Which submitted word this glyph came from — the handle named-style metadata rides on.</param>
public sealed record TextPiece(int Word, SKRect Rect, SKImage Image, SKPoint Origin);

/// <summary>
/// Baked text: <see cref="Image"/> holds everything on one backing rectangle covering
/// <see cref="Block"/>, <see cref="Words"/> the extents of the submitted strings inside it (which can be
/// narrower than the block), <see cref="Pieces"/> the positioned glyphs, and <see cref="Marks"/> the
/// ink rects of combining glyphs. Empty when nothing is renderable. On the kinetic path the engine also hands
/// over a <see cref="DrawnText.Backdrop"/> (the layer decorations sit on under the letters) and
/// <see cref="DrawnText.Letters"/>.
/// </summary>
public sealed class DrawnText
{
    /// <summary>Full extent of <see cref="Image"/>.</summary>
    public SKRect Bounds => new(0, 0, Image.Width, Image.Height);
    /// <summary>
    /// Each entry is one submitted word, so a TextPiece.Word value is used as an index into this
    /// list.
    /// </summary>
    public IReadOnlyList<SKRect> Words { get; init; } = [];
    public IReadOnlyList<TextPiece> Pieces { get; init; } = [];

    /// <summary>
    /// Kept apart from Pieces so combining glyphs can be placed or hit-tested without merging them
    /// into their base letter.
    /// </summary>
    public IReadOnlyList<SKRect> Marks { get; init; } = [];
    /// <summary>
    /// Required, so even an empty result has an image; Bounds reads its size and would fail without
    /// it.
    /// </summary>
    public required SKImage Image { get; init; }

    public required SKRect Block { get; init; }

    /// <summary>
    /// Layer decorations with transparent ink holes where the letters sit — null on the static path, where
    /// <see cref="Image"/> is decorations and letters both. Kinetic-only: the static path keeps one image.
    /// </summary>
    public SKImage? Backdrop { get; init; }

    /// <summary>
    /// Every letter’s source over transparency — what per-letter renderers clip back into place. Null on the
    /// static path.
    /// </summary>
    public SKImage? Letters { get; init; }
}
