using TorveTra.Home;

namespace TorveTra.Tests;

public class HomeTests
{
    /// <summary>
    /// Every help topic finds its title, search words and text under the resource names it builds
    /// (a missing one shows as its raw key), and its policy link is the one the site names.
    /// </summary>
    [Fact]
    public void HelpTopicsReadTheirStringsAndLinkTheSitesPolicy()
    {
        Assert.All(HelpTopic.All, topic => Assert.DoesNotContain("Help_", topic.SearchText));
        var link = Assert.Single(HelpTopic.All.SelectMany(t => t.Blocks).OfType<HelpTopic.Link>());
        Assert.NotEqual(link.Key, HelpTopic.Text(link.Key));
        Assert.Equal(Website.PrivacyPolicy.AbsoluteUri, link.Url);
    }
}
