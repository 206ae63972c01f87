namespace TorveTra.Direct;

/// <summary>What an update check found; <see cref="Update"/> is set when one is available.</summary>
public sealed record UpdateCheck(UpdateStatus Status, UpdateInfo? Update = null);

public enum UpdateStatus
{
    /// <summary>The running version is the newest.</summary>
    Current,
    Available,
    /// <summary>The feed could not be reached.</summary>
    Unreachable,
    /// <summary>No update feed is set.</summary>
    NotConfigured,
    /// <summary>The feed answered with an error or with something that is not a manifest.</summary>
    ServerError,
}
