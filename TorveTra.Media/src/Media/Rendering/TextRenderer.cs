using TorveTra.Model;
using SkiaSharp;

namespace TorveTra.Media.Rendering;

/// Renders a caption to a cached picture — the body HarfBuzz lays out, the panel, underline
/// and highlighter strokes — then draws that picture with a scale ramp, a drift and opacity.
/// One rasterisation covers every frame of an animation.
public sealed class TextRenderer
{
	private readonly object _lock = new();

	private readonly Dictionary<Key, DrawnText> _drawn = new();

	// Entries dropped at the last bound are kept one round longer, so a picture a caller is
	// still drawing is not disposed under it.
	private readonly List<DrawnText?> _retired = new();

	// Null values can be stored by Drawn, so each entry is checked before its images are
	// disposed.
	private static void Release(IEnumerable<DrawnText?> entries)
	{
		foreach (var entry in entries)
			if (entry is not null)
			{
				entry.Image.Dispose();
				entry.Backdrop?.Dispose();
				entry.Letters?.Dispose();
				foreach (var piece in entry.Pieces) piece.Image.Dispose();
			}
	}

	private readonly record struct Key(
		Guid Id,
		string Text,
		TextStyle Style,
		Rgba Color,
		double Size,
		TextHorizontal Horizontal,
		int Width,
		int Height,
		int Revealed,
		TextExtra Extra);

	internal void Free()
	{
		lock (_lock)
		{
			Release(_drawn.Values);
			_drawn.Clear();
			Release(_retired);
			_retired.Clear();
		}
	}

	/// The way a caption moves for its whole life. Typewriter goes through Revealed — a
	/// partial body, not a partial picture.
	public static TextKinetic? KineticOf(TextOverlay overlay) => overlay.Animation switch
	{
		TextAnimation.WordsStaggered => TextKinetic.Words,
		TextAnimation.Underline => TextKinetic.Underline,
		TextAnimation.Marker => TextKinds.HasPanel(overlay.Style) ? TextKinetic.Panel : TextKinetic.Marker,
		_ => null,
	};

	public DrawnText Drawn(TextOverlay overlay, SizeD size, int? revealed = null, TextExtra extra = default)
	{
		// new() runs TextExtra's initialisers where default does not, so both spellings are
		// normalised here and land on the same cache key.
		if (extra == default) extra = new();
		var key = new Key(overlay.Id, overlay.Text, overlay.Style, overlay.Color, overlay.Size,
			overlay.Horizontal, (int)size.Width, (int)size.Height, revealed ?? -1, extra);
		// The draw happens outside the lock, so two threads that miss on the same key may both
		// rasterise it. The later write replaces the earlier one.
		lock (_lock) if (_drawn.TryGetValue(key, out var cached)) return cached;
		var picture = Draw(overlay, size, revealed, extra);
		lock (_lock)
		{
			// The cache is bounded by dropping every entry once it passes 400. Nothing is evicted
			// one at a time.
			if (_drawn.Count > 400)
			{
				Release(_retired);
				_retired.Clear();
				_retired.AddRange(_drawn.Values);
				_drawn.Clear();
			}
			// Draw may return null when the caption is too small or too large, and that null is
			// cached like any picture.
			_drawn[key] = picture;
		}
		return picture;
	}

	/// Top-left of the block inside the frame, in output pixels.
	public static RectD Placement(SizeD block, TextOverlay overlay, SizeD size)
	{
		// The margin is 6% of the short side. For 1920x1080 that is 64.8 px, and bottom placement
		// uses 1.25 times it, 81 px.
		var margin = 0.06 * Math.Min(size.Width, size.Height);
		var x = overlay.Horizontal switch
		{
			TextHorizontal.Leading => margin,
			TextHorizontal.Center => (size.Width - block.Width) / 2,
			_ => size.Width - margin - block.Width,
		};
		var y = overlay.Vertical switch
		{
			TextVertical.Top => margin,
			TextVertical.Center => (size.Height - block.Height) / 2,
			_ => size.Height - margin * 5 / 4 - block.Height,
		};
		return new(x, y, block.Width, block.Height);
	}

	/// The UTF-16 index where the count'th grapheme cluster begins.
	public static int Utf16Index(string text, int count)
	{
		// Zero or negative counts map to the start. A count at or past the cluster total maps to
		// text.Length.
		if (count <= 0) return 0;
		var enumerator = System.Globalization.StringInfo.GetTextElementEnumerator(text);
		var n = 0;
		while (enumerator.MoveNext())
		{
			if (n == count) return enumerator.ElementIndex;
			n++;
		}
		return text.Length;
	}

	public void Composite(SKCanvas canvas, TextOverlay overlay, TextAppearance look, SizeD size,
		string? fontFamily = null)
	{
		// A typewriter cut counts grapheme clusters, then converts to a UTF-16 index. For example,
		// 10 clusters at Reveal 0.35 gives floor(3.5) = 3, so the text is hidden from where the
		// 4th cluster starts, and a surrogate pair or combining mark is never split.
		int? revealed = overlay.Animation == TextAnimation.Typewriter && look.Reveal < 1
			? Utf16Index(overlay.Text, (int)Math.Floor(new System.Globalization.StringInfo(overlay.Text)
				.LengthInTextElements * look.Reveal))
			: null;
		var extra = new TextExtra { FontFamily = fontFamily, Kinetic = KineticOf(overlay) };
		var drawn = Drawn(overlay, size, revealed, extra);
		if (drawn is null || look.Opacity <= 0.001) return;

		var baseMetric = Math.Min(size.Width, size.Height);
		// The picture keeps its empty margin; the block moves within it.
		var block = drawn.Block;
		var target = Placement(new(block.Width, block.Height), overlay, size);
		// The drift is rounded to whole pixels so the cached picture lands on the pixel grid. Only
		// look.Scale then causes resampling.
		float dx = (float)Math.Round(target.MinX - block.Left), dy = (float)Math.Round(target.MinY - block.Top);
		var pivot = new SKPoint(block.MidX + dx, block.MidY + dy);
		// Scale about the caption's centre, after a rounded drift. Rounding the drift keeps the
		// stored picture and every overlay mark on the pixel grid, so only the extra scale resamples.
		var transform = SKMatrix.CreateTranslation(dx, dy).PostConcat(SKMatrix.CreateScale(
				(float)look.Scale, (float)look.Scale, pivot.X, pivot.Y))
			.PostConcat(SKMatrix.CreateTranslation((float)(look.Shift * baseMetric), (float)(-look.Offset * baseMetric)));
		var blurPx = look.Blur * baseMetric;
		canvas.Save();
		canvas.Concat(ref transform);
		// Blur and fade need a layer; an ordinary caption draws straight onto the canvas.
		using var filter = blurPx > 0.3
			? SKImageFilter.CreateBlur((float)(blurPx / Math.Max(look.Scale, 0.01)),
				(float)(blurPx / Math.Max(look.Scale, 0.01)))
			: null;
		// A layer is opened only when blur or fade is visible. A blur is applied through the
		// layer's paint, so it also forces one even at full opacity.
		using var paint = blurPx > 0.3 || look.Opacity < 0.999 ? Sk.Fade(look.Opacity) : null;
		if (paint is not null)
		{
			paint.ImageFilter = filter;
			canvas.SaveLayer(paint);
		}
		DrawBuilt(canvas, drawn, look, overlay, size, extra);
		if (paint is not null) canvas.Restore();
		canvas.Restore();
	}

	/// A kinetic caption inside its on-screen window. Every frame comes off a reference laid
	/// out once — the whole run, the unhighlighted underline, the unmarked run — so nothing
	/// is ever drawn twice over itself and nothing is measured while playing.
	private void DrawBuilt(SKCanvas canvas, DrawnText drawn, TextAppearance look,
		TextOverlay overlay, SizeD size, TextExtra extra)
	{
		switch (extra.Kinetic)
		{
			case TextKinetic.Words when look.Words.Count > 0:
				PoppingWords(canvas, drawn, look.Words);
				return;
			case TextKinetic.Panel when look.Sweep < 1 || look.Letters < 1:
				OpeningPanel(canvas, drawn, look.Sweep, look.Letters);
				return;
			case TextKinetic.Underline or TextKinetic.Marker when look.Sweep < 1:
				// The unmarked picture comes from the same cache under a key that differs only in
				// Kinetic, so the sweep never triggers a second layout per frame.
				var plain = Drawn(overlay, size, extra: extra with { Kinetic = null });
				if (plain is not null)
				{
					Sweeping(canvas, drawn, plain.Image, look.Sweep);
					return;
				}
				canvas.DrawImage(drawn.Image, 0, 0);
				return;
			default:
				canvas.DrawImage(drawn.Image, 0, 0);
				return;
		}
	}

	/// Each word draws from its own layer: the backdrop first, its own scale about its
	/// own centre, then the body. No word draws outside its rectangle, so they overlap
	/// as little as their slots did.
	private static void PoppingWords(SKCanvas canvas, DrawnText drawn,
		IReadOnlyList<TextAppearance.Word> words)
	{
		if (drawn.Backdrop is { } backdrop) canvas.DrawImage(backdrop, 0, 0);
		foreach (var piece in drawn.Pieces)
		{
			// A piece whose word index has no matching appearance draws with a default Word.
			var word = piece.Word < words.Count ? words[piece.Word] : new TextAppearance.Word();
			if (word.Opacity <= 0.001) continue;
			canvas.Save();
			if (Math.Abs(word.Scale - 1) > 1e-4)
			{
				var matrix = SKMatrix.CreateScale((float)word.Scale, (float)word.Scale, piece.Rect.MidX, piece.Rect.MidY);
				canvas.Concat(ref matrix);
			}
			using var fade = Sk.Fade(word.Opacity);
			canvas.DrawImage(piece.Image, piece.Origin.X, piece.Origin.Y, fade);
			canvas.Restore();
		}
	}

	/// The panel first, its letters on top at their own opacity, both wiped open along
	/// the measured run.
	private static void OpeningPanel(SKCanvas canvas, DrawnText drawn, double sweep, double letters)
	{
		var backdrop = drawn.Backdrop; var lettered = drawn.Letters;
		if (backdrop is null || lettered is null || drawn.Marks.Count == 0)
		{
			canvas.DrawImage(drawn.Image, 0, 0);
			return;
		}
		var bar = drawn.Marks[0];
		// The panel wipe only uses the first reveal rect, which for a panel is the inflated block.
		var split = (float)Math.Round(bar.Left + bar.Width * Easing.Smoother(sweep));
		var wipe = new SKRect(0, 0, Math.Max(split, 0), backdrop.Height);
		canvas.Save();
		canvas.ClipRect(wipe, SKClipOperation.Intersect, false);
		canvas.DrawImage(backdrop, 0, 0);
		if (letters > 0.001)
		{
			using var low = Sk.Fade(letters);
			canvas.DrawImage(lettered, 0, 0, low);
		}
		canvas.Restore();
	}

	/// Two clipped copies joined at the sweep's edge, line by line: the marked picture
	/// before it, the plain one after it, so nothing is set twice over itself.
	private static void Sweeping(SKCanvas canvas, DrawnText marked, SKImage plain, double sweep)
	{
		var marks = marked.Marks;
		if (marks.Count == 0) { canvas.DrawImage(marked.Image, 0, 0); return; }
		float width = marked.Image.Width, height = marked.Image.Height;
		float reach = (float)sweep * marks.Sum(m => m.Width);
		void Part(SKImage image, SKRect rect)
		{
			if (rect.Width <= 0 || rect.Height <= 0) return;
			canvas.Save();
			canvas.ClipRect(rect, SKClipOperation.Intersect, false);
			canvas.DrawImage(image, 0, 0);
			canvas.Restore();
		}
		var i = 0;
		// The sweep distance is spread across the lines in order. With mark widths 100 and 80 and
		// sweep 0.7, reach is 126: the first line is full, and the second is 26/80 of the way
		// across before easing. The last line absorbs any remainder.
		while (i < marks.Count - 1 && reach > marks[i].Width) { reach -= marks[i].Width; i++; }
		// A zero-width mark counts as fully swept rather than dividing by zero.
		double within = marks[i].Width > 0 ? Math.Clamp(reach / marks[i].Width, 0, 1) : 1d;
		var split = (float)Math.Round(marks[i].Left + marks[i].Width * Easing.Smoother(within));
		// Joins round to whole device pixels so adjacent reveals do not tear the seam between
		// adjacent lines.
		var from = i == 0 ? 0f : (float)Math.Round((marks[i - 1].Bottom + marks[i].Top) / 2);
		var to = i == marks.Count - 1 ? height : (float)Math.Round((marks[i].Bottom + marks[i + 1].Top) / 2);
		Part(marked.Image, new(0, 0, width, from));
		Part(marked.Image, new(0, from, Math.Max(split, 0), to));
		Part(plain, new(Math.Max(split, 0), from, width, to));
		Part(plain, new(0, to, width, height));
	}

	private static (double Main, double Second) FontSizes(TextStyle style) => style switch
	{
		TextStyle.Title => (0.085, 0.05),
		TextStyle.Caption => (0.05, 0.04),
		TextStyle.CornerLabel => (0.042, 0.030),
		_ => (0.034, 0.030),
	};

	internal static Rgba Contrasting(Rgba color)
	{
		// This uses Rec.709 weights on the stored, non-linearised channels. It is a cheap
		// lightness test, not a contrast ratio.
		var luminance = 0.2126 * color.Red + 0.7152 * color.Green + 0.0722 * color.Blue;
		return luminance > 0.6 ? new(0.08, 0.08, 0.08) : Rgba.White;
	}

	/// What the plate is drawn in. A dark, see-through panel takes its alpha through
	/// Sk.LinearShade; light and opaque panels are left exactly as set.
	internal static Rgba PanelColor(Rgba color)
	{
		var luminance = 0.2126 * color.Red + 0.7152 * color.Green + 0.0722 * color.Blue;
		// Only panels that are both translucent and dark get their alpha remapped.
		return color.Alpha < 0.999 && luminance < 0.35 ? color.WithAlpha(Sk.LinearShade(color.Alpha)) : color;
	}

	/// Whether the caption reaches for its full drop shadow. A dark caption gets a softer one.
	private static bool IsLight(Rgba color)
	{
		var luminance = 0.2126 * color.Red + 0.7152 * color.Green + 0.0722 * color.Blue;
		return luminance > 0.5;
	}

	/// WCAG relative luminance. Unlike the Rec.709 value above (used for the shadow decision),
	/// this linearises the sRGB channels first, which is what a contrast ratio needs.
	private static double RelativeLuminance(Rgba color)
	{
		static double Linear(double c) => c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
		return 0.2126 * Linear(color.Red) + 0.7152 * Linear(color.Green) + 0.0722 * Linear(color.Blue);
	}

	/// The highlighter ink: the app's amber, or near-black ink. A caption that is not pale
	/// and contrasts too little with the amber gets the near-black, so the mark still shows.
	/// This uses a real contrast ratio rather than the Rec.709 test that governs the shadow.
	internal static Rgba MarkerColor(Rgba text)
	{
		var amber = new Rgba(1, 0.78431372549019607, 0.23921568627450981, 0.85);
		var textLuminance = RelativeLuminance(text);
		var amberLuminance = RelativeLuminance(amber);
		// This is the WCAG contrast ratio, ranging from 1 (identical) to 21 (black on white).
		// Below 2.2 the amber would not separate from a non-pale caption.
		var amberContrast = (Math.Max(textLuminance, amberLuminance) + 0.05) / (Math.Min(textLuminance, amberLuminance) + 0.05);
		return textLuminance <= 0.7 && amberContrast < 2.2
			? new(0.09, 0.09, 0.1, 0.9)
			: amber;
	}

	public static DrawnText? Draw(TextOverlay overlay, SizeD size, int? revealed, TextExtra extra)
	{
		double baseMetric = Math.Min(size.Width, size.Height);
		var (mainFactor, secondFactor) = FontSizes(overlay.Style);
		float mainSize = (float)(mainFactor * baseMetric * overlay.Size);
		float secondSize = (float)(secondFactor * baseMetric * overlay.Size);
		// A main size of half a pixel or less yields no picture. Callers receive null.
		if (mainSize <= 0.5f) return null;

		bool panel = TextKinds.HasPanel(overlay.Style);
		var textColor = panel ? Contrasting(overlay.Color) : overlay.Color;
		var lines = overlay.Text.Split('\n');
		var starts = new int[lines.Length];
		// starts[i] is the UTF-16 offset of line i in the whole text, counting one for each '\n'.
		// For "ab\ncd" it is [0, 3].
		for (var i = 1; i < lines.Length; i++) starts[i] = starts[i - 1] + lines[i - 1].Length + 1;

		// Characters at or past the typewriter cut are drawn transparent rather than dropped, so
		// the layout and picture size stay the same as the text reveals.
		int hiddenFrom = revealed ?? int.MaxValue;
		var normal = Sk.Color(textColor);
		// The second line keeps the body colour and only softens — quietness comes from
		// size, weight and opacity rather than from another hue.
		var second = Sk.Color(textColor, 0.8);
		var highlight = Sk.Color(extra.HighlightColor);

		// The horizontal anchor is the alignment alone.
		var align = overlay.Horizontal switch
		{
			TextHorizontal.Leading => SKTextAlign.Left,
			TextHorizontal.Center => SKTextAlign.Center,
			_ => SKTextAlign.Right,
		};
		// Corner labels wrap within a narrower measure than other captions.
		float measure = (float)(size.Width * (overlay.Style == TextStyle.CornerLabel ? 0.6 : 0.84));
		TextLayout.Paragraph Style(int index)
		{
			bool first = index == 0;
			var weight = overlay.Style switch
			{
				TextStyle.Title => SKFontStyleWeight.Bold,
				TextStyle.CornerLabel => first ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
				_ => SKFontStyleWeight.SemiBold,   // TextStyle: Caption and Plain
			};
			// A corner label's later lines step down to the second size.
			float fontSize = overlay.Style == TextStyle.CornerLabel && !first ? secondSize : mainSize;
			// Titles tuck their letterspacing fractionally.
			return new(fontSize, weight, overlay.Style == TextStyle.Title ? -0.01f * fontSize : 0);
		}
		// Colour precedence runs hidden, then highlight range (start, length), then a corner
		// label's later lines, then the body colour.
		SKColor ColorOf(int i) => i >= hiddenFrom ? SKColors.Transparent
			: extra.Highlight is { } range && i >= range.Item1 && i < range.Item1 + range.Item2 ? highlight
			: overlay.Style == TextStyle.CornerLabel && lines.Length > 1 && i >= starts[1] ? second
			: normal;

		TextLayout? layout = null;
		try
		{
			layout = TextLayout.Make(overlay.Text, Style, extra.FontFamily, measure);
			// Width and height are rounded up to whole pixels. The width also gets 2 px of slack.
			var textSize = new SKSize(float.Ceiling(layout.Width) + 2, float.Ceiling(layout.Height));
			layout.Place(textSize.Width, align);
			var padding = panel
				? new SKSize(mainSize * 0.6f, mainSize * (overlay.Style == TextStyle.Plain ? 0.32f : 0.42f))
				: SKSize.Empty;
			float bar = overlay.Style == TextStyle.CornerLabel ? mainSize * 0.14f : 0;
			float barGap = bar > 0 ? mainSize * 0.4f : 0;
			// Descenders and diacritic tops fit by measurement; only the padding is added.
			var inner = new SKSize(
				textSize.Width + padding.Width * 2 + bar + barGap,
				textSize.Height + padding.Height * 2);
			// The empty margin leaves room for shadows and for scale pops, and it is larger
			// without a panel because the drop shadow and pool spill further.
			float margin = float.Ceiling(mainSize * (panel ? 0.7f : 1.4f));
			int width = (int)float.Ceiling(inner.Width + margin * 2);
			int height = (int)float.Ceiling(inner.Height + margin * 2);
			// Pictures 16384 px or more on either side are refused and return null.
			if (width >= 16384 || height >= 16384) return null;
			var block = SKRect.Create(margin, margin, inner.Width, inner.Height);
			var textRect = SKRect.Create(
				block.Left + padding.Width + bar + barGap,
				block.Top + padding.Height,
				textSize.Width, textSize.Height);
			var origin = new SKPoint(textRect.Left, textRect.Top);
			(float Width, SKColor Color)? stroke = extra.Outlined
				? (mainSize * 0.07f, Sk.Gray(0, 0.85)) : null;
			// The body and its underline draw on a layer of their own, so they can take a
			// drop shadow without the panel.
			SKImageFilter? Shadow()
			{
				if (panel) return null;  // the panel casts its own
				return extra.Plain
					? Sk.DropShadow(0, mainSize * 0.03f, mainSize * 0.09f, IsLight(textColor) ? 0.3 : 0.08)
					: Sk.DropShadow(0, mainSize * 0.04f, mainSize * 0.125f, IsLight(textColor) ? 0.55 : 0.2);
			}
			void WithShadow(SKCanvas canvas, Action<SKCanvas> draw)
			{
				using var filter = Shadow();
				if (filter is null) { draw(canvas); return; }
				using var layer = new SKPaint { ImageFilter = filter };
				canvas.SaveLayer(layer);
				draw(canvas);
				canvas.Restore();
			}
			void Panel(SKCanvas canvas)
			{
				if (!panel)
				{
					// A light caption without a panel sits on a soft dark pool.
					if (!extra.Plain && IsLight(textColor))
					{
						var pool = SKRect.Inflate(textRect, mainSize * 0.25f, mainSize * 0.1f);
						Sk.Shadow(canvas, pool, pool.Height / 2, 0.5, mainSize * 0.55f);
					}
					return;
				}
				float radius = overlay.Style == TextStyle.Plain && lines.Length == 1
					? block.Height / 2 : mainSize * 0.32f;
				Sk.Shadow(canvas, new SKRect(block.Left, block.Top + mainSize * 0.06f,
					block.Right, block.Bottom + mainSize * 0.06f), radius, 0.3, mainSize * 0.2f);
				using var band = new SKPaint { Color = Sk.Color(PanelColor(overlay.Color)), IsAntialias = true };
				canvas.DrawRoundRect(block, radius, radius, band);
				if (bar > 0)
				{
					var tick = SKRect.Create(block.Left + padding.Width, block.Top + padding.Height,
						bar, textSize.Height);
					band.Color = Sk.Color(textColor);
					canvas.DrawRoundRect(tick, bar / 2, bar / 2, band);
				}
			}
			var words = extra.Kinetic is null ? new List<(int, int)>() : TextOverlay.WordRanges(overlay.Text);
			var parts = extra.Kinetic is null ? new List<WordPart>() : WordParts(layout, words, origin);
			SKRect? underlined = extra.Kinetic == TextKinetic.Underline ? Underline(layout, parts, origin) : null;
			var marked = extra.Kinetic == TextKinetic.Marker ? Markers(layout, parts, origin) : new List<SKRect>();
			// The underline reveal is inflated by the drop shadow's reach so the swept clip does
			// not cut the shadow. A panel needs only 1 px because it casts no body shadow.
			float lift = panel ? 1 : float.Ceiling(mainSize * 0.45f);
			var whole = new SKRect(0, 0, width, height);
			List<SKRect> reveals = extra.Kinetic switch
			{
				TextKinetic.Underline => underlined is { } line
					? [SKRect.Inflate(line, lift, lift)] : [],
				TextKinetic.Marker => marked.Select(m => SKRect.Inflate(m, 1, 1)).ToList(),
				// A panel opens across its block and shadow, kept inside the picture.
				TextKinetic.Panel => [
					SKRect.Intersect(SKRect.Inflate(block, mainSize * 0.65f, mainSize * 0.65f), whole)],
				_ => [],
			};
			var image = Sk.Picture(width, height, canvas =>
			{
				Panel(canvas);
				if (underlined is { } line)
				{
					WithShadow(canvas, c =>
					{
						using var paint = new SKPaint { Color = Sk.Color(textColor), IsAntialias = true };
						c.DrawRoundRect(line, line.Height / 2, line.Height / 2, paint);
					});
				}
				if (marked.Count > 0)
				{
					using var fill = new SKPaint { Color = Sk.Color(MarkerColor(textColor)), IsAntialias = true };
					using var path = new SKPath();
					foreach (var mark in marked)
						path.AddRoundRect(mark, mark.Height * 0.14f, mark.Height * 0.14f);
					canvas.DrawPath(path, fill);
				}
				// The body draws last so panel, underline and marker strokes sit beneath the
				// letters.
				WithShadow(canvas, c => layout.Draw(c, origin, ColorOf, stroke: stroke));
			});
			if (extra.Kinetic is not { } kinetic)
				return new DrawnText { Image = image, Block = block };
			// A pop and an opening panel draw the panel alone as a backdrop; an opening panel
			// also keeps its letters apart so they can fade in on their own.
			SKImage? backdrop = kinetic is TextKinetic.Words or TextKinetic.Panel
				? Sk.Picture(width, height, canvas => Panel(canvas)) : null;
			SKImage? lettered = kinetic == TextKinetic.Panel
				? Sk.Picture(width, height, canvas => WithShadow(canvas, c => layout.Draw(c, origin, ColorOf, stroke: stroke))) : null;
			var pieces = new List<TextPiece>();
			if (kinetic == TextKinetic.Words)
			{
				// Each word is cut out with its shadow and some bleed, so it can scale and
				// fade on its own.
				float bleed = MathF.Ceiling(mainSize * 0.7f);
				foreach (var part in parts)
				{
					var area = SKRect.Inflate(part.Rect, bleed, bleed);
					// The piece bounds are snapped outward to whole pixels so the origin is
					// integral and the cut-out lines up with the full picture.
					area = new(MathF.Floor(area.Left), MathF.Floor(area.Top),
						MathF.Ceiling(area.Right), MathF.Ceiling(area.Bottom));
					var piece = Sk.Picture((int)area.Width, (int)area.Height, canvas =>
					{
						canvas.Translate(-area.Left, -area.Top);
						// Each piece lays out the whole run but draws only its own characters, so
						// kerning and shaping match the full picture.
						WithShadow(canvas, c => layout.Draw(c, origin, ColorOf,
							p => p.Char >= part.Start && p.Char < part.End, stroke));
					});
					pieces.Add(new(part.Word, part.Rect, piece, new(area.Left, area.Top)));
				}
			}
			return new DrawnText
			{
				Image = image,
				Block = block,
				Words = WordRects(parts, words.Count),
				Backdrop = backdrop,
				Letters = lettered,
				Pieces = pieces,
				Marks = reveals,
			};
		}
		finally
		{
			// The layout is disposed on every path, including the null returns for oversized
			// pictures.
			layout?.Dispose();
		}
	}

	/// A word's piece on one laid-out line, in the caption's own pixels.
	private sealed record WordPart(int Word, int Start, int End, SKRect Rect, TextLayout.Line Line);

	private static List<WordPart> WordParts(TextLayout layout, List<(int Start, int Length)> words, SKPoint origin)
	{
		var parts = new List<WordPart>();
		foreach (var line in layout.Lines)
			for (var w = 0; w < words.Count; w++)
			{
				int start = Math.Max(words[w].Start, line.Start);
				int end = Math.Min(words[w].Start + words[w].Length, line.End);
				if (end <= start) continue;
				float a = TextLayout.Offset(line, start), b = TextLayout.Offset(line, end);
				// Offsets may come back reversed for right-to-left runs, hence the min and
				// absolute width.
				float left = origin.X + line.X + Math.Min(a, b), top = origin.Y + line.Baseline - line.Ascent;
				parts.Add(new(w, start, end, SKRect.Create(left, top, Math.Abs(b - a), line.Ascent + line.Descent), line));
			}
		return parts;
	}

	/// One rectangle per word: the union of its pieces across the lines it sits on.
	private static List<SKRect> WordRects(List<WordPart> parts, int count)
	{
		var rects = Enumerable.Repeat(SKRect.Empty, count).ToList();
		var seen = new bool[count];
		foreach (var part in parts)
		{
			// A word broken across lines becomes the union of its pieces. A word with no piece
			// keeps SKRect.Empty.
			rects[part.Word] = seen[part.Word] ? SKRect.Union(rects[part.Word], part.Rect) : part.Rect;
			seen[part.Word] = true;
		}
		return rects;
	}

	/// One joined line below the last laid-out line, spanning every word of the caption,
	/// in the body's own pixels.
	private static SKRect? Underline(TextLayout layout, List<WordPart> parts, SKPoint origin)
	{
		// With no word pieces there is no underline.
		if (parts.Count == 0) return default;
		var last = parts[^1].Line;
		float left = parts.Min(p => p.Rect.Left), right = parts.Max(p => p.Rect.Right);
		float thickness = Math.Max(1.5f, last.FontSize * 0.075f);
		// The underline hangs 0.2 of the last line's font size below its baseline, at least 1.5 px
		// thick.
		float y = origin.Y + last.Baseline + last.FontSize * 0.2f;
		return SKRect.Create(left, y, right - left, thickness);
	}

	/// One bar per laid-out line, spanning the words on it.
	private static List<SKRect> Markers(TextLayout layout, List<WordPart> parts, SKPoint origin)
	{
		var bars = new List<SKRect>();
		foreach (var line in layout.Lines)
		{
			var run = parts.Where(p => p.Line == line).ToList();
			if (run.Count == 0) continue;
			float left = run.Min(p => p.Rect.Left), right = run.Max(p => p.Rect.Right);
			float height = line.FontSize;
			// The bar runs through the letters, from just below the baseline up most of a
			// font size.
			float baseline = origin.Y + line.Baseline;
			// For a 40 px line the bar spans from 31.2 px above the baseline to 6.4 px below it,
			// and extends 4.8 px past each end of the run.
			bars.Add(new SKRect(left - height * 0.12f, baseline + height * 0.16f - height * 0.94f,
				right + height * 0.12f, baseline + height * 0.16f));
		}
		return bars;
	}
}
