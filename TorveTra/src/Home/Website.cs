namespace TorveTra.Home;

using TorveTra.Foundation;
using IReadOnlyList = System.Collections.Generic.IReadOnlyList<string>;
using Linq = System.Linq.Enumerable;
using StringComparer = System.StringComparer;
using Uri = System.Uri;

/// <summary>Addresses on the BelsaRel website.</summary>
/// <remarks>
/// <para>
/// The languages the site carries below its own root. Where the language is one of
/// these, the site answers under <c>/{language}/studio</c>; where it isn't, under
/// <c>/studio</c>.
/// </para>
/// </remarks>
public static class Website
{
    /// <summary>The TorveTra product page.</summary>
    public static readonly Uri Home = new("https://belsarel.example/studio/");

    /// <summary>The privacy policy.</summary>
    public static readonly Uri PrivacyPolicy = new("https://belsarel.example/studio/privacy");

    /// <summary>Contacting support.</summary>
    public static readonly Uri Support = new("mailto:support@belsarel.example?subject=BelsaRel%20Studio%20for%20Windows");

    /// <summary>
    /// These are matched case-insensitively against the language. A code not listed here, such as
    /// "en" or "pt-PT", gets the root pages.
    /// </summary>
    static readonly IReadOnlyList SiteLanguages = ["de", "fr", "es", "it", "pt-BR", "ja", "ko", "zh-Hans", "zh-Hant", "el"];

    /// <summary>The path segment for <paramref name="language"/>, or <c>""</c> where the site has no page of its own.</summary>
    public static string SitePrefix(string? language = null)
    {
        // Without a language, the app's current one is used.
        language ??= AppLanguage.Code;
        string? match = Linq.FirstOrDefault(SiteLanguages, l => StringComparer.OrdinalIgnoreCase.Equals(l, language));
        // Lowercased, with a trailing slash so it joins straight into a path. For example,
        // "zh-Hant" gives "zh-hant/", and so ".../zh-hant/studio/".
        return match is null ? "" : match.ToLowerInvariant() + "/";
    }

    /// <summary>The product page in a language.</summary>
    public static Uri HomeInLanguage(string? language = null) =>
        new("https://belsarel.example/" + SitePrefix(language) + "studio/");

    /// <summary>The "what's new" page in a language.</summary>
    public static Uri WhatsNew(string? language = null) =>
        new("https://belsarel.example/" + SitePrefix(language) + "studio/whats-new");

    /// <summary>The support page in a language.</summary>
    public static Uri SupportPage(string? language = null) =>
        new("https://belsarel.example/" + SitePrefix(language) + "support");
}
