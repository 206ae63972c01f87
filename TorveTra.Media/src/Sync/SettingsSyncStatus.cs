namespace TorveTra.Sync;

/// <summary>Where sync stands: off, waiting for its folder, synced, or stopped by a file it can't read.</summary>
public enum SettingsSyncStatus
{
    Off,
    Waiting,
    Synced,
    CannotRead,
}
