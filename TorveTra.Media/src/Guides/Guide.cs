using System.Globalization;
using TorveTra.Model;
using TorveTra.Resources;

namespace TorveTra.Guides;

/// <summary>A step-by-step guide: its title and introduction, its look and its steps in order.</summary>
public sealed class Guide
{
    public string Title { get; set; } = "";

    /// <summary>The text before the first step.</summary>
    public string Introduction { get; set; } = "";

    public DateTime Created { get; set; } = DateTime.Now;

    /// <summary>The display or window the guide was recorded from, if it was recorded.</summary>
    public string? SourceName { get; set; }

    public GuideBranding Branding { get; set; } = new();

    public List<GuideStep> Steps { get; set; } = [];

    /// <summary>The title, or the one a new guide of that day gets when it has none.</summary>
    public string DisplayTitle => Title.Trim() is { Length: > 0 } title ? title : DefaultTitle(Created);

    /// <summary>A copy that shares nothing with this guide.</summary>
    public Guide Clone() => GuideJson.Read(GuideJson.Write(this));

    /// <summary>The title a guide recorded at <paramref name="created"/> starts with.</summary>
    public static string DefaultTitle(DateTime created) => string.Format(CultureInfo.CurrentCulture, Strings.Guide_DefaultTitle, created);
}

/// <summary>The guide's logo and accent colour, which every export, thumbnail and video of it uses.</summary>
public sealed record GuideBranding
{
    /// <summary>The app's own accent, for a guide that sets none.</summary>
    private static readonly Rgba s_defaultAccent = Rgba.FromHex("#F28522");

    /// <summary>The logo's file name in the guide's assets folder.</summary>
    public string? Logo { get; init; }

    public Rgba? Accent { get; init; }

    /// <summary>The accent, or the app's own where none is set.</summary>
    public Rgba ResolvedAccent => Accent ?? s_defaultAccent;
}
