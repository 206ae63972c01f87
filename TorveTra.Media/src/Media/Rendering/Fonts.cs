using System.Collections.Concurrent;
using System.Globalization;
using SkiaSharp;

namespace TorveTra.Media.Rendering;

/// <summary>Installed font resolution over SkiaSharp's font manager.</summary>
public static class Fonts
{
    /// <summary>The UI family when installed, otherwise the platform's default.</summary>
    private static readonly string[] SystemFamilies = ["Segoe UI Variable Display", "Segoe UI"];

    /// <summary>CJK families per language, tried in order.</summary>
    private static readonly (string Language, string[] Families)[] EastAsian =
    [
        ("ja", ["Yu Gothic UI", "Meiryo UI", "MS Gothic"]),
        ("zh-Hans", ["Microsoft YaHei UI", "Microsoft YaHei", "SimSun"]),
        ("zh-Hant", ["Microsoft JhengHei UI", "Microsoft JhengHei", "MingLiU"]),
        ("ko", ["Malgun Gothic", "Gulim"]),
    ];

    /// <summary>
    /// Keys use the upper-cased family name, so lookups ignore case and surrounding spaces.
    /// </summary>
    private static readonly ConcurrentDictionary<(string Family, int Weight), SKTypeface> Typefaces = new();
    private static readonly ConcurrentDictionary<(string Family, int Weight, int Code, string Language), SKTypeface> Fallbacks = new();

    private static readonly Lazy<string> SystemFamily = new(() =>
        SystemFamilies.FirstOrDefault(Installed) ?? SKTypeface.Default.FamilyName);

    public static bool Installed(string family)
    {
        var matched = SKFontManager.Default.MatchFamily(family);
        return matched is not null && string.Equals(matched.FamilyName, family, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Installed families, without duplicates, sorted in the current culture.</summary>
    public static IReadOnlyList<string> Families()
    {
        var names = new List<string>();
        names.AddRange(SKFontManager.Default.FontFamilies.Distinct().Order(StringComparer.CurrentCultureIgnoreCase));
        return names.AsReadOnly();
    }

    /// <summary>A concrete family at a given weight. A named family the machine lacks resolves to the system family.</summary>
    public static SKTypeface Typeface(string family, SKFontStyleWeight weight)
    {
        var name = string.IsNullOrWhiteSpace(family) ? SystemFamily.Value : family.Trim();
        return Typefaces.GetOrAdd((name.ToUpperInvariant(), (int)weight), _ =>
        {
            var style = new SKFontStyle(weight, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright);
            var matched = SKFontManager.Default.MatchFamily(name, style);
            // A substituted face counts as a miss and falls to the system family at the same
            // weight.
            if (matched is null || !string.Equals(matched.FamilyName, name, StringComparison.OrdinalIgnoreCase))
            {
                matched = SKFontManager.Default.MatchFamily(SystemFamily.Value, style) ?? SKTypeface.Default;
            }

            return matched;
        });
    }

    /// <summary>A typeface that draws the code point: the font manager's match for the primary family first, then the installed CJK families for the language,
    /// otherwise the primary itself.</summary>
    public static SKTypeface Fallback(SKTypeface primary, int code, string language)
        => Fallbacks.GetOrAdd((primary.FamilyName, primary.FontWeight, code, language), _ =>
        {
            // The text's language is passed first to the matcher, ahead of the UI culture.
            var culture = language.Length > 0 ? new[] { language, CultureInfo.CurrentUICulture.Name } : new[] { CultureInfo.CurrentUICulture.Name };
            var weight = (SKFontStyleWeight)primary.FontWeight;
            var matched = SKFontManager.Default.MatchCharacter(primary.FamilyName, weight, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright, culture, code);
            // A match is checked for the glyph, because the font manager can return a face that
            // lacks it.
            if (matched is not null && matched.ContainsGlyph(code))
            {
                return matched;
            }

            foreach (var chain in EastAsian)
            {
                // With no language, every CJK chain is tried in order: Japanese, simplified,
                // traditional, then Korean.
                if (language.Length > 0 && !language.StartsWith(chain.Language, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                foreach (var family in chain.Families)
                {
                    if (!Installed(family))
                    {
                        continue;
                    }

                    var face = Typeface(family, weight);
                    if (face.ContainsGlyph(code))
                    {
                        return face;
                    }
                }
            }

            // When nothing covers the code point the primary is returned, so the glyph renders as
            // the primary's missing-glyph box. The miss is cached per key as well.
            return primary;
        });

    /// <summary>The CJK language a text belongs to, empty when it has none. Kana decides Japanese, Hangul Korean; Han alone follows the UI language: Japanese or Korean
    /// when the UI is, traditional Chinese for Taiwan, Hong Kong, Macau and zh-Hant cultures, simplified otherwise.</summary>
    public static string Language(string text)
    {
        var sawChinese = false;
        foreach (var c in text)
        {
            // Hiragana, Katakana and the Katakana phonetic extensions mark the text as Japanese.
            if (c is >= '\u3040' and <= 'ヿ' or >= 'ㇰ' and <= 'ㇿ')
            {
                return "ja";
            }

            // Hangul Jamo, compatibility Jamo and syllables mark the text as Korean.
            if (c is >= 'ᄀ' and <= 'ᇿ' or >= '\u3130' and <= '\u318F' or >= '가' and <= '힯')
            {
                return "ko";
            }

            // CJK Unified Ideographs and Extension A are shared scripts, so they only set the flag
            // and scanning continues.
            if (c is >= '一' and <= '鿿' or >= '㐀' and <= '䶿')
            {
                sawChinese = true;
            }
        }

        if (!sawChinese)
        {
            return "";
        }

        var ui = CultureInfo.CurrentUICulture.Name;
        // Han-only text takes its language from the UI culture, since the characters alone cannot
        // settle it.
        if (ui.StartsWith("ja", StringComparison.OrdinalIgnoreCase))
        {
            return "ja";
        }

        if (ui.StartsWith("ko", StringComparison.OrdinalIgnoreCase))
        {
            return "ko";
        }

        var traditional = ui == "zh-TW" || ui == "zh-HK" || ui == "zh-MO" || ui.StartsWith("zh-Hant", StringComparison.OrdinalIgnoreCase);
        return traditional ? "zh-Hant" : "zh-Hans";
    }
}
