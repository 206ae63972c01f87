using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorveTra.Animation;
using TorveTra.Model;
using TorveTra.Projects;

using TorveTra.Direct;

namespace TorveTra.Foundation;

/// <summary>
/// Saved as JSON through the public properties, so loading runs every setter; the fields hold the
/// defaults used when the file lacks a key.
/// </summary>
public sealed class Preferences : INotifyPropertyChanged
{
    private static Preferences? s_shared;
    private static bool s_loading;

    /// <summary>
    /// Enums are stored by name, so renaming a member makes older files fail to load.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private static string FilePath => Path.Combine(Folder, "settings.json");
    /// <summary>
    /// The first access loads from the current Folder.
    /// </summary>
    public static Preferences Shared => s_shared ??= Load();

    public static string Folder { get; private set; } =
        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "TorveTra");
    public static string LocalFolder { get; private set; } =
        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "TorveTra");

    // Retargets the shared settings to a custom data folder.
    public static void UseFolder(string folder)
    {
        // Folder must change before Load, since FilePath is built from it.
        Folder = Path.Combine(folder, "Settings");
        LocalFolder = Path.Combine(folder, "Local");
        // Anything still holding the previous instance keeps it; only Shared moves to the reloaded
        // one.
        s_shared = Load();
        // Written to the field, not the property, so this default is not saved until another
        // setting changes; settings that already name a folder keep it.
        s_shared._projectsFolder ??= Path.Combine(folder, "Projects");
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private Appearance _appearance;
    private string? _language;
    private bool _welcomeSeen;
    private bool _playSounds = true;
    private SessionMode _mode;
    private int _countdown = 3;
    private Dictionary<string, int> _displayFrameRates = [];
    private bool _camera;
    private string? _cameraDevice;
    private bool _systemAudio = true;
    private bool _microphone = true;
    private string? _microphoneDevice;
    private bool _guideCamera;
    private bool _guideSystemAudio;
    private bool _guideMicrophone;
    private CaptureAnimation _guideCaptureAnimation;
    private bool _stepsOnClick = true;
    private bool _recordTyping = true;
    private bool _recordShortcuts = true;
    private Audio.ClickSound _clickSound;
    private Audio.TypingSound _typingSound = Audio.TypingSound.Sequence;
    private string? _customClickSound;
    private string? _customClickSoundName;
    private string? _customTypingSound;
    private string? _customTypingSoundName;
    private string? _newProjectStyle;
    private string? _projectsFolder;
    private string? _exportFolder;
    private string? _captionLanguage;
    private string? _captionModel;
    private double _pauseThreshold = 0.8;
    private bool _countInstallation = true;
    private string? _installId;
    private string? _lastInstallCount;
    private bool _checkForUpdates = true;
    private DateTimeOffset? _lastUpdateCheck;
    private StoredUpdate? _availableUpdate;
    private string? _announcedUpdate;
    private UpdateAlert? _criticalUpdateAlert;
    private bool _reviewSent;
    private ReviewDraft? _reviewDraft;
    private bool _settingsSyncEnabled;
    private string? _settingsSyncFolder;
    private string? _settingsSyncId;
    private DateTimeOffset? _settingsSyncLastModified;
    private DateTimeOffset? _settingsSyncLastSynced;
    private bool _inMemory;

    // A preferences instance that never reads or writes the settings file.
    internal static Preferences InMemory() => new() { _inMemory = true };

    // Sets a property, saving the settings and raising change notifications.
    private void Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // Reference types such as DisplayFrameRates compare by reference, so in-place edits are
        // not seen here and need Changed.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }
        field = value;
        // The file is written before handlers run, so they see the new value already saved.
        Save();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        // Keeping the JSON text separate from its parsed form must notify dependents of the parsed property.
        if (name == nameof(NewProjectStyleJson)) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NewProjectStyle)));
    }

    // Saves and notifies a change made outside the property setters.
    public void Changed(string name)
    {
        Save();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    // Loads the saved settings, falling back to defaults.
    private static Preferences Load()
    {
        // Deserializing calls the setters, which call Save; this flag stops each one from
        // rewriting the file while it is only partly read.
        s_loading = true;
        try
        {
            if (File.Exists(FilePath))
            {
                // A file containing just null deserializes to null and falls through to a fresh
                // instance.
                Preferences? loaded = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(FilePath), Json);
                if (loaded != null) return loaded;
            }
        }
        catch
        {
            // Settings are optional; fall through to the defaults below.
        }
        finally
        {
            s_loading = false;
        }
        return new Preferences();
    }

    // Writes the current settings to disk through a temporary file.
    private void Save()
    {
        if (s_loading || _inMemory)
        {
            return;
        }
        try
        {
            // A custom folder set by UseFolder may not exist yet.
            Directory.CreateDirectory(Folder);
            // Writing beside the file and then moving it over replaces the settings whole; an
            // interrupted write leaves the previous file in place.
            string temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(this, Json));
            File.Move(temp, FilePath, overwrite: true);
        }
        catch
        {
            // Settings are best-effort; the app keeps working in memory.
        }
    }

    public Appearance Appearance
    {
        get => _appearance;
        set => Set(ref _appearance, value);
    }

    public string? Language
    {
        get => _language;
        set => Set(ref _language, value);
    }

    public bool WelcomeSeen
    {
        get => _welcomeSeen;
        set => Set(ref _welcomeSeen, value);
    }

    // Whether the UI sounds are on.
    public bool PlaySounds
    {
        get => _playSounds;
        set => Set(ref _playSounds, value);
    }
    // Capture mode to start with.
    public SessionMode Mode
    {
        get => _mode;
        set => Set(ref _mode, value);
    }
    // Countdown seconds before a capture starts, from the picker.
    public int Countdown
    {
        get => _countdown;
        set
        {
            // Values outside the picker become 3: a file holding 10 loads as 3.
            int[] picker = [0, 3, 5];
            Set(ref _countdown, picker.Contains(value) ? value : 3);
        }
    }
    // The frame rate remembered for each display, by screen name.
    public Dictionary<string, int> DisplayFrameRates
    {
        get => _displayFrameRates;
        // A JSON null becomes an empty map, so readers never get null.
        set => Set(ref _displayFrameRates, value ?? []);
    }
    // Whether the webcam is included when recording starts.
    public bool Camera
    {
        get => _camera;
        set => Set(ref _camera, value);
    }

    // The webcam remembered by its device name.
    public string? CameraDevice
    {
        get => _cameraDevice;
        set => Set(ref _cameraDevice, value);
    }

    public bool SystemAudio
    {
        get => _systemAudio;
        set => Set(ref _systemAudio, value);
    }

    public bool Microphone
    {
        get => _microphone;
        set => Set(ref _microphone, value);
    }
    // The microphone remembered by its device name.
    public string? MicrophoneDevice
    {
        get => _microphoneDevice;
        set => Set(ref _microphoneDevice, value);
    }

    // Whether a capture guide starts with the webcam, system audio or microphone included.
    public bool GuideCamera
    {
        get => _guideCamera;
        set => Set(ref _guideCamera, value);
    }

    public bool GuideSystemAudio
    {
        get => _guideSystemAudio;
        set => Set(ref _guideSystemAudio, value);
    }

    public bool GuideMicrophone
    {
        get => _guideMicrophone;
        set => Set(ref _guideMicrophone, value);
    }
    // Whether clicks are captured as steps.
    public bool StepsOnClick
    {
        get => _stepsOnClick;
        set => Set(ref _stepsOnClick, value);
    }
    // Whether keystrokes are captured as typing steps.
    public bool RecordTyping
    {
        get => _recordTyping;
        set => Set(ref _recordTyping, value);
    }
    // Whether shortcut key combinations are captured as keyboard steps.
    public bool RecordShortcuts
    {
        get => _recordShortcuts;
        set => Set(ref _recordShortcuts, value);
    }
    // The capture animation used by capture guides.
    [JsonConverter(typeof(CaptureAnimationJson))]
    public CaptureAnimation GuideCaptureAnimation
    {
        get => _guideCaptureAnimation;
        set => Set(ref _guideCaptureAnimation, value);
    }
    // The sound played on clicks.
    public Audio.ClickSound ClickSound
    {
        get => _clickSound;
        set => Set(ref _clickSound, value);
    }
    // The sound played while typing.
    public Audio.TypingSound TypingSound
    {
        get => _typingSound;
        set => Set(ref _typingSound, value);
    }
    // The user's own click sound file, when a custom click sound is chosen.
    public string? CustomClickSound
    {
        get => _customClickSound;
        set => Set(ref _customClickSound, value);
    }

    // The display name of the user's own click sound file.
    public string? CustomClickSoundName
    {
        get => _customClickSoundName;
        set => Set(ref _customClickSoundName, value);
    }

    // The user's own typing sound file, when a custom typing sound is chosen.
    public string? CustomTypingSound
    {
        get => _customTypingSound;
        set => Set(ref _customTypingSound, value);
    }

    // The display name of the user's own typing sound file.
    public string? CustomTypingSoundName
    {
        get => _customTypingSoundName;
        set => Set(ref _customTypingSoundName, value);
    }
    // Appearance to apply to new projects; null applies none.
    public string? NewProjectStyleJson
    {
        get => _newProjectStyle;
        set => Set(ref _newProjectStyle, value);
    }

    // The appearance applied to new projects; unset values read as the defaults.
    [JsonIgnore]
    public ProjectStyle NewProjectStyle
    {
        // Text that ProjectJson cannot read also yields the defaults.
        get => NewProjectStyleJson is { } json ? ProjectJson.ReadStyle(json) ?? new ProjectStyle() : new ProjectStyle();
        set
        {
            ProjectStyle cleaned = Cleaned(value);
            // A style equal to the defaults is stored as null, so only real changes are kept in
            // the file.
            NewProjectStyleJson = cleaned.SameAs(new ProjectStyle()) ? null : ProjectJson.Write(cleaned);
        }
    }

    // The appearance worth keeping: every capture-specific edit cut out, leaving what the user chose.
    public static ProjectStyle Cleaned(ProjectStyle style)
    {
        ProjectStyle cleaned = style.Clone();
        cleaned.Zooms = null;
        cleaned.Edits = new EditList();
        cleaned.Blurs = [];
        cleaned.Texts = [];
        cleaned.Captions = [];
        cleaned.Chapters = [];
        cleaned.Callouts = [];
        cleaned.CameraMoments = [];
        cleaned.Music = null;
        cleaned.Wallpaper = null;
        cleaned.Logo = null;
        if (cleaned.BackgroundKind == BackgroundKind.ImageFile)
        {
            cleaned.BackgroundKind = BackgroundKind.Blurred;
        }
        cleaned.Intro.Title = "";
        return cleaned;
    }

    // The folder holding saved projects.
    public string? ProjectsFolder
    {
        get => _projectsFolder;
        set => Set(ref _projectsFolder, value);
    }

    // The folder exports are saved to.
    public string? ExportFolder
    {
        get => _exportFolder;
        set => Set(ref _exportFolder, value);
    }

    // The language used for captions.
    public string? CaptionLanguage
    {
        get => _captionLanguage;
        set => Set(ref _captionLanguage, value);
    }

    // The caption model chosen.
    public string? CaptionModel
    {
        get => _captionModel;
        set => Set(ref _captionModel, value);
    }

    // The pause length, in seconds, rounded to a tenth and kept within range.
    public double PauseThreshold
    {
        get => _pauseThreshold;
        // Examples: 0.14 rounds to 0.1 and is raised to 0.3; 4 becomes 3.0; NaN or infinity
        // becomes 0.8.
        set => Set(ref _pauseThreshold, double.IsFinite(value) ? Math.Clamp(Math.Round(value, 1), 0.3, 3.0) : 0.8);
    }

    // The folder the caption speech models are downloaded to.
    public static string ModelsFolder => Path.Combine(LocalFolder, "Models");

    // Whether the app counts its installations for anonymous usage statistics.
    public bool CountInstallation
    {
        get => _countInstallation;
        set => Set(ref _countInstallation, value);
    }

    // The identifier counted for this installation; null until the first counted launch.
    public string? InstallId
    {
        get => _installId;
        set => Set(ref _installId, value);
    }

    // The result of the last counted launch.
    public string? LastInstallCount
    {
        get => _lastInstallCount;
        set => Set(ref _lastInstallCount, value);
    }

    // Whether the app checks for a new release in the background.
    public bool CheckForUpdates
    {
        get => _checkForUpdates;
        set => Set(ref _checkForUpdates, value);
    }

    // When the automatic update check ran last.
    public DateTimeOffset? LastUpdateCheck
    {
        get => _lastUpdateCheck;
        set => Set(ref _lastUpdateCheck, value);
    }

    // The update discovered by the last check.
    public StoredUpdate? AvailableUpdate
    {
        get => _availableUpdate;
        set => Set(ref _availableUpdate, value);
    }

    // The newest version the user has been told about.
    public string? AnnouncedUpdate
    {
        get => _announcedUpdate;
        set => Set(ref _announcedUpdate, value);
    }

    // A critical update alert waiting to be shown.
    public UpdateAlert? CriticalUpdateAlert
    {
        get => _criticalUpdateAlert;
        set => Set(ref _criticalUpdateAlert, value);
    }

    public bool ReviewSent
    {
        get => _reviewSent;
        set => Set(ref _reviewSent, value);
    }

    public ReviewDraft? ReviewDraft
    {
        get => _reviewDraft;
        set => Set(ref _reviewDraft, value);
    }

    public bool SettingsSyncEnabled
    {
        get => _settingsSyncEnabled;
        set => Set(ref _settingsSyncEnabled, value);
    }

    public string? SettingsSyncFolder
    {
        get => _settingsSyncFolder;
        set => Set(ref _settingsSyncFolder, value);
    }

    public string? SettingsSyncId
    {
        get => _settingsSyncId;
        set => Set(ref _settingsSyncId, value);
    }

    public DateTimeOffset? SettingsSyncLastModified
    {
        get => _settingsSyncLastModified;
        set => Set(ref _settingsSyncLastModified, value);
    }

    public DateTimeOffset? SettingsSyncLastSynced
    {
        get => _settingsSyncLastSynced;
        set => Set(ref _settingsSyncLastSynced, value);
    }
}
