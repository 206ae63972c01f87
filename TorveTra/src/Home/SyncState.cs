using System;
using TorveTra.Foundation;
using TorveTra.Sync;

namespace TorveTra.Home;

/// <summary>
/// The companion's own Settings-sync state — its flag, the folder it syncs to, the
/// identity of this computer and when either end last synced. Its own, and never in the
/// file the folder holds.
/// </summary>
internal sealed class SyncState(Preferences preferences) : ISettingsSyncState
{
    /// <summary>
    /// Every property reads and writes straight through to Preferences, so a value set here is what
    /// Preferences holds at once.
    /// </summary>
    private readonly Preferences preferences = preferences;

    /// <summary>
    /// None of these SettingsSync properties appear in SyncedPreferences.Properties, which keeps
    /// them out of the shared file.
    /// </summary>
    public bool Enabled { get => preferences.SettingsSyncEnabled; set => preferences.SettingsSyncEnabled = value; }

    public string Folder { get => preferences.SettingsSyncFolder; set => preferences.SettingsSyncFolder = value; }

    public string SyncId { get => preferences.SettingsSyncId; set => preferences.SettingsSyncId = value; }

    public DateTimeOffset? LastModified { get => preferences.SettingsSyncLastModified; set => preferences.SettingsSyncLastModified = value; }

    public DateTimeOffset? LastSynced { get => preferences.SettingsSyncLastSynced; set => preferences.SettingsSyncLastSynced = value; }
}
