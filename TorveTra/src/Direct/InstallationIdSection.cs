using TorveTra.Foundation;
using TorveTra.Home;
using TorveTra.Resources;

namespace TorveTra.Direct;

/// <summary>Ways to reach the maker from this installation.</summary>
public static class InstallationIdSection
{
    /// <summary>Opens a mail to support, headed as a feature suggestion.</summary>
    public static void SuggestFeature()
        => LinkOpener.Open(new Uri(Website.Support.GetLeftPart(UriPartial.Path) + "?subject=" + Uri.EscapeDataString(Strings.Idea_Suggest)));
}
