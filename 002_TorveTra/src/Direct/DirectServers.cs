namespace TorveTra.Direct;

/// <summary>
/// Where the servers the direct edition talks to are: the update feed and the review address. The
/// code names neither; each comes from a setting in the environment, and where one is not set there
/// is none, so update checks report <see cref="UpdateStatus.NotConfigured"/> and reviews are not sent.
/// </summary>
public static class DirectServers
{
    /// <summary>The update manifest's address: the <c>TORVETRA_UPDATE_FEED</c> setting.</summary>
    public static Uri? UpdateFeed => Setting("TORVETRA_UPDATE_FEED");

    /// <summary>Where reviews are sent: the <c>TORVETRA_REVIEWS</c> setting.</summary>
    public static Uri? Reviews => Setting("TORVETRA_REVIEWS");

    // A value that is not an absolute address counts as none.
    private static Uri? Setting(string name)
        => Uri.TryCreate(Environment.GetEnvironmentVariable(name), UriKind.Absolute, out Uri? address) ? address : null;
}
