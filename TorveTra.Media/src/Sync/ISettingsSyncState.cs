namespace TorveTra.Sync;

/// <summary>
/// What sync keeps for this computer alone and never writes to the folder: whether it is on, the
/// folder, this computer's id, when a synced setting last changed here and when it last synced.
/// </summary>
public interface ISettingsSyncState
{
    bool Enabled { get; set; }

    string Folder { get; set; }

    string SyncId { get; set; }

    DateTimeOffset? LastModified { get; set; }

    DateTimeOffset? LastSynced { get; set; }
}
