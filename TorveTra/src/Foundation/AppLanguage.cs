using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace TorveTra.Foundation;

/// <summary>
/// The languages the app speaks: English, which its own strings are written in, and each language
/// shipped beside it as a translation of those strings (a culture folder holding their resources).
/// </summary>
public static class AppLanguage
{
    /// <summary>A language the app can be shown in: its culture code and its name in itself.</summary>
    public sealed record Language(string Code, string Title);

    public static IReadOnlyList<Language> Languages { get; } = Find();

    /// <summary>
    /// The language the app is shown in: the closest of <see cref="Languages"/> to the UI culture
    /// it runs under, else English. "de-AT" gives "de" where German ships.
    /// </summary>
    public static string Code
    {
        get
        {
            for (var culture = CultureInfo.CurrentUICulture; culture.Name.Length > 0; culture = culture.Parent)
                if (Languages.FirstOrDefault(l => string.Equals(l.Code, culture.Name, StringComparison.OrdinalIgnoreCase)) is { } language)
                    return language.Code;
            return "en";
        }
    }

    /// <summary>
    /// The language Windows itself is shown in, whatever the app was set to.
    /// </summary>
    public static CultureInfo WindowsDisplayLanguage => CultureInfo.GetCultureInfo(GetUserDefaultUILanguage());

    [DllImport("kernel32.dll")]
    private static extern ushort GetUserDefaultUILanguage();

    private static List<Language> Find()
    {
        string resources = typeof(Resources.Strings).Assembly.GetName().Name + ".resources.dll";
        List<Language> found = [Named("en")];
        foreach (string folder in Directory.EnumerateDirectories(AppContext.BaseDirectory))
        {
            if (!File.Exists(Path.Combine(folder, resources))) continue;
            try { found.Add(Named(Path.GetFileName(folder))); }
            catch (CultureNotFoundException) { }
        }
        return found;
    }

    /// <summary>The language by its code, titled as its speakers write it: "de" is "Deutsch".</summary>
    private static Language Named(string code)
    {
        var culture = CultureInfo.GetCultureInfo(code);
        string title = culture.NativeName;
        return new(culture.Name, title.Length > 0 ? char.ToUpper(title[0], culture) + title[1..] : code);
    }
}
