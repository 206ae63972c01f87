using System.Text.Json;
using System.Text.Json.Nodes;
using TorveTra.Projects;

namespace TorveTra.Sync;

/// <summary>
/// Keeps the settings of every computer that uses one folder the same, through one file in it.
/// A change here is written to the file; a file another computer wrote since this one last synced
/// is read in. Where both changed, the later change wins. While sync is on the folder is looked at
/// on a timer, and each look runs on the thread the engine was made on where that thread has a
/// synchronization context, so what an import changes is changed there.
/// </summary>
public sealed class SettingsSyncEngine
{
    /// <summary>The file's name in the folder.</summary>
    public const string FileName = "TorveTra Settings.json";

    /// <summary>How often the folder is looked at while sync is on.</summary>
    private static readonly TimeSpan Every = TimeSpan.FromSeconds(30);

    private readonly ISettingsSyncState _state;
    private readonly ISyncedSettings _settings;
    private readonly SynchronizationContext? _context;
    private readonly Timer _timer;
    private readonly object _lock = new();

    /// <summary>
    /// Set while an import writes the settings, so the changes it makes are not taken for changes
    /// made here.
    /// </summary>
    private bool _importing;

    public SettingsSyncEngine(ISettingsSyncState state, ISyncedSettings settings)
    {
        _state = state;
        _settings = settings;
        _context = SynchronizationContext.Current;
        _timer = new Timer(_ => Tick());
        if (state.Enabled) _timer.Change(TimeSpan.Zero, Every);
    }

    public SettingsSyncStatus Status { get; private set; }

    /// <summary>Raised after every look at the folder and when sync goes off, on the thread that ran it.</summary>
    public event Action? StatusChanged;

    /// <summary>Whether the folder already holds a settings file, so turning sync on has a choice to make.</summary>
    public bool FolderHasSettings(string folder) => File.Exists(Path.Combine(folder, FileName));

    /// <summary>Reads in what another computer changed, so what shows next is current.</summary>
    public void Read() => Sweep(null);

    public void SyncNow() => Sweep(null);

    /// <summary>A synced setting changed on this computer: noted, and written to the folder.</summary>
    public void LocalChanged()
    {
        lock (_lock)
        {
            if (_importing || !_state.Enabled) return;
            _state.LastModified = DateTimeOffset.UtcNow;
            Sweep(null);
        }
    }

    /// <summary>
    /// Turns sync on with <paramref name="folder"/>: its settings replace this computer's where
    /// <paramref name="useFolder"/> and it has any, and this computer's are written there otherwise.
    /// </summary>
    public void Enable(string folder, bool useFolder)
    {
        lock (_lock)
        {
            _state.Folder = folder;
            _state.Enabled = true;
            if (string.IsNullOrEmpty(_state.SyncId)) _state.SyncId = Guid.NewGuid().ToString("N");
            Sweep(useFolder);
        }
        _timer.Change(Every, Every);
    }

    /// <summary>Turns sync off. The folder is kept, for turning it on again.</summary>
    public void Disable()
    {
        lock (_lock) _state.Enabled = false;
        _timer.Change(Timeout.Infinite, Timeout.Infinite);
        Report(SettingsSyncStatus.Off);
    }

    private void Tick()
    {
        if (_context is { } context) context.Post(_ => Sweep(null), null);
        else Sweep(null);
    }

    /// <summary>
    /// Compares this computer's settings with the folder's file and brings the older side up to
    /// date. <paramref name="useFolder"/>, when given, says which side wins whatever the times.
    /// </summary>
    private void Sweep(bool? useFolder)
    {
        lock (_lock)
        {
            if (!_state.Enabled || string.IsNullOrEmpty(_state.Folder))
            {
                Report(SettingsSyncStatus.Off);
                return;
            }
            var path = Path.Combine(_state.Folder, FileName);
            try
            {
                // A folder not there yet, such as a cloud drive still starting, is waited for.
                if (!Directory.Exists(_state.Folder))
                {
                    Report(SettingsSyncStatus.Waiting);
                    return;
                }
                Stored? stored = null;
                if (File.Exists(path) && (stored = Parse(File.ReadAllText(path))) is null && useFolder != false)
                {
                    // Left as it is unless this computer's settings were chosen over it: it may be
                    // another computer's file still arriving, or the people's to mend.
                    Report(SettingsSyncStatus.CannotRead);
                    return;
                }
                var synced = _state.LastSynced ?? DateTimeOffset.MinValue;
                // Written by another computer since this one last synced, and changed here since.
                var theirs = stored is { } file && file.Computer != _state.SyncId && file.Modified > synced;
                var ours = stored is null || _state.LastModified > synced;
                if (useFolder is { } folderWins)
                {
                    theirs = folderWins && stored is not null;
                    ours = !theirs;
                }
                var now = DateTimeOffset.UtcNow;
                if (theirs && (!ours || stored!.Modified >= _state.LastModified))
                {
                    _importing = true;
                    try { _settings.Import(stored!.Shared, stored.System); }
                    finally { _importing = false; }
                }
                else if (ours)
                {
                    Write(path, now);
                }
                _state.LastSynced = now;
                Report(SettingsSyncStatus.Synced);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // A folder that can't be read or written this moment is tried again on the next look.
                Report(SettingsSyncStatus.Waiting);
            }
        }
    }

    /// <summary>Writes this computer's settings to the file, whole, through a file beside it.</summary>
    private void Write(string path, DateTimeOffset now)
    {
        var (shared, system) = _settings.Export();
        var file = new JsonObject
        {
            ["modified"] = now,
            ["computer"] = _state.SyncId,
            ["shared"] = new JsonObject(shared),
            ["system"] = new JsonObject(system),
        };
        ProjectStore.WriteAtomically(path, file.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>The file's contents, or null where they aren't a settings file.</summary>
    private static Stored? Parse(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("modified", out var modified) || modified.ValueKind != JsonValueKind.String
                || !modified.TryGetDateTimeOffset(out var time)
                || !root.TryGetProperty("shared", out var shared) || shared.ValueKind != JsonValueKind.Object)
                return null;
            var computer = root.TryGetProperty("computer", out var id) && id.ValueKind == JsonValueKind.String
                ? id.GetString() : null;
            var system = root.TryGetProperty("system", out var own) && own.ValueKind == JsonValueKind.Object
                ? Values(own) : [];
            return new Stored(time, computer, Values(shared), system);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Cloned, so the values outlive the document they were read from.</summary>
    private static Dictionary<string, JsonElement> Values(JsonElement section)
        => section.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.Clone());

    private void Report(SettingsSyncStatus status)
    {
        Status = status;
        StatusChanged?.Invoke();
    }

    private sealed record Stored(DateTimeOffset Modified, string? Computer,
        Dictionary<string, JsonElement> Shared, Dictionary<string, JsonElement> System);
}
