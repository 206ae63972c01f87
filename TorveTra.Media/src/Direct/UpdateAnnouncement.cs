namespace TorveTra.Direct;

/// <summary>When an update is worth telling the user about.</summary>
public static class UpdateAnnouncement
{
    /// <summary>How often a critical update is offered again.</summary>
    private static readonly TimeSpan Again = TimeSpan.FromHours(1);

    /// <summary>
    /// An ordinary update is announced once per version. A critical one is announced at the first
    /// check after each launch and then at most once an hour; a clock moved back counts as due.
    /// </summary>
    /// <param name="announced">The version announced last.</param>
    /// <param name="pending">The critical version shown last, and when.</param>
    public static bool ShouldAnnounce(string version, bool critical, string? announced,
        (string Version, DateTimeOffset Date)? pending, bool firstSinceLaunch, DateTimeOffset now)
    {
        if (!critical) return announced != version;
        return firstSinceLaunch || pending is not { } shown || shown.Version != version || now - shown.Date >= Again || now < shown.Date;
    }
}
