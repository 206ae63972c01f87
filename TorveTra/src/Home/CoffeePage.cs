using System.Globalization;

namespace TorveTra.Home;

/// <summary>The page where the people can buy the maker a coffee, on the website.</summary>
public static class CoffeePage
{
    /// <summary>The page in <paramref name="culture"/>'s language, or the nearest one the site carries; the site's root page otherwise.</summary>
    public static string Address(CultureInfo culture)
    {
        // "de-AT" falls back to "de", and "zh-CN" to "zh-Hans", through each culture's parent.
        for (var each = culture; each.Name.Length > 0; each = each.Parent)
            if (Website.SitePrefix(each.Name) is { Length: > 0 } prefix)
                return "https://belsarel.example/" + prefix + "studio/coffee";
        return "https://belsarel.example/studio/coffee";
    }
}
