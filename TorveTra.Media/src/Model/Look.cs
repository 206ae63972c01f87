namespace TorveTra.Model;

/// <summary>A saved look: a named project style that can be put on any project.</summary>
public sealed class Look
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public ProjectStyle Style { get; set; } = new();
}

/// <summary>Putting a look on a project.</summary>
public static class Looks
{
    /// <summary>
    /// The look's style holding the project's own content: its cuts, zooms, hidden areas, texts,
    /// captions, chapters, callouts, camera moments, frame keyframes, versions, the card words and
    /// the files it keeps (music, logo, wallpaper). A look's picture background falls back to the
    /// blurred recording where the project has no picture of its own.
    /// </summary>
    public static ProjectStyle Applying(ProjectStyle style, ProjectStyle look)
    {
        var own = style.Clone();
        var applied = look.Clone();

        applied.Edits = own.Edits;
        applied.Zooms = own.Zooms;
        applied.Blurs = own.Blurs;
        applied.Texts = own.Texts;
        applied.Captions = own.Captions;
        applied.Chapters = own.Chapters;
        applied.Callouts = own.Callouts;
        applied.CameraMoments = own.CameraMoments;
        applied.FrameKeyframes = own.FrameKeyframes;
        applied.Versions = own.Versions;
        applied.Music = own.Music;
        applied.Logo = own.Logo;
        applied.Wallpaper = own.Wallpaper;
        foreach (var (to, from) in new[] { (applied.Intro, own.Intro), (applied.Outro, own.Outro) })
        {
            (to.Title, to.Subtitle, to.Action) = (from.Title, from.Subtitle, from.Action);
        }

        if (applied.BackgroundKind == BackgroundKind.ImageFile && applied.Wallpaper is null)
        {
            applied.BackgroundKind = BackgroundKind.Blurred;
        }

        return applied;
    }
}
