namespace TorveTra.Direct;

/// <summary>
/// Where the servers the direct edition talks to are: the update feed, the review address and the
/// speech-model host. The code names none; each comes from a setting in the environment, and where
/// one is not set there is none, so update checks report <see cref="UpdateStatus.NotConfigured"/>,
/// reviews are not sent and speech models are not downloaded.
/// </summary>
public static class DirectServers
{
    /// <summary>The update manifest's address: the <c>TORVETRA_UPDATE_FEED</c> setting.</summary>
    public static Uri? UpdateFeed => Setting("TORVETRA_UPDATE_FEED");

    /// <summary>Where reviews are sent: the <c>TORVETRA_REVIEWS</c> setting.</summary>
    public static Uri? Reviews => Setting("TORVETRA_REVIEWS");

    /// <summary>The folder address speech models are downloaded from: the <c>TORVETRA_SPEECH_MODELS</c> setting.</summary>
    public static Uri? SpeechModels => Setting("TORVETRA_SPEECH_MODELS");

    // A value that is not an absolute address counts as none.
    private static Uri? Setting(string name)
        => Uri.TryCreate(Environment.GetEnvironmentVariable(name), UriKind.Absolute, out Uri? address) ? address : null;
}
