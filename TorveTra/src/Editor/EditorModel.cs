using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using TorveTra.Audio;
using TorveTra.Foundation;
using TorveTra.Guides;
using TorveTra.Home;
using TorveTra.Media.Audio;
using TorveTra.Media.Captions;
using TorveTra.Media.Export;
using TorveTra.Media.Playback;
using TorveTra.Media.Rendering;
using TorveTra.Media.Tracking;
using TorveTra.Model;
using TorveTra.Projects;
using TorveTra.Resources;
using System.Windows.Threading;
using SkiaSharp;

namespace TorveTra.Editor;

public sealed class EditorModel : INotifyPropertyChanged, IDisposable, IGuideVideo
{
    public string Folder { get; private set; }
    public Project Project { get; }
    public PointerLog Log { get; }
    public string Name => Path.GetFileName(Folder.TrimEnd(Path.DirectorySeparatorChar));

    // The windows captured with the session. Read lazily, because only a blur that follows a
    // window needs them.
    private WindowLog? _windows;
    private bool _windowsRead;
    /// <summary>
    /// The tuple assigns the field, then sets the flag, and yields its first item. If LoadWindows
    /// throws, the flag stays false and the next read tries again.
    /// </summary>
    public WindowLog Windows => _windowsRead ? _windows! : (_windows = ProjectStore.LoadWindows(Folder), _windowsRead = true).Item1;

    private ProjectStyle _style;
    public ProjectStyle Style => _style;

    // Undo and redo hold project files. A project file is a few kilobytes, and the whole
    // history of them costs less than one decoded frame.
    private readonly List<string> _undo = new();
    private readonly List<string> _redo = new();
    private readonly DispatcherTimer _saveTimer;
    private readonly DispatcherTimer _clock;

    private string _savedStyle;
    private string? _coalesceKey;
    private DateTime _coalesceUntil;

    private readonly RenderCache _renderCache = new();
    private readonly FrameRenderer _previewRenderer = new();
    private Player? _player;
    private IFrameComposer _composer;
    private double _outputTime;
    private CancellationTokenSource? _export;
    public IReadOnlyList<string> ExportedPaths { get; private set; } = [];

    private VoiceSettings _voice = new();
    private IReadOnlyList<(double Start, double End)> _heard = [];
    private readonly Dictionary<Guid, FollowJob> _follows = [];
    private readonly CancellationTokenSource _closing = new();
    public event Action<Guid, double?>? FollowProgress;
    public (Guid Id, double Time)? SelectedKeyframe { get; set; }
    private AudioAnalysis? _analysis;
    private Task<AudioAnalysis?>? _measuring;
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;

    /// <summary>
    /// A new blur region in the middle of the screen, covering the whole recording.
    /// </summary>
    public BlurRegion NewBlur() => new() { X = 0.35, Y = 0.35, Width = 0.3, Height = 0.15, Start = 0, End = Project.Duration };

    /// <summary>
    /// The blur region with this id, or <see langword="null" /> once it is gone.
    /// </summary>
    public BlurRegion? Blur(Guid id) => _style.Blurs.FirstOrDefault(b => b.Id == id);

    /// <summary>
    /// Records a blur. When what it follows changes, the path found so far is dropped, and the
    /// blur is followed again whenever it asks for something other than before.
    /// </summary>
    public void SaveBlur(BlurRegion region, string? coalesce = null)
    {
        var result = region.Normalized(Project.Duration, 0.01);

        if (result.Follow is { } open)
        {
            result = result with { Follow = open.Within(result.Start, result.End) };
        }

        var before = Blur(result.Id);

        // A new target or window makes the old path meaningless, so it and the lost spans are
        // cleared and nothing shows the old path while the new one is found.
        if (result.Follow is { } next && before?.Follow is { } previous
            && (previous.Target != next.Target || previous.Window != next.Window))
        {
            result = result with { Follow = next with { Path = [], Lost = [] } };
        }

        Change(style =>
        {
            var index = style.Blurs.FindIndex(b => b.Id == result.Id);

            if (index >= 0)
            {
                style.Blurs[index] = result;
            }
            else
            {
                style.Blurs.Add(result);
            }
        }, coalesce);

        // True when there was no blur before, it followed nothing, or it now asks for something
        // else. Then a running job is restarted even where the path already covers the blur's
        // time.
        EnsureFollowed(result.Id, before?.Follow?.SameRequest(result.Follow) != true);
    }

    public void RemoveBlur(Guid id)
    {
        // Cancelled first, so whatever the tracker returns for this blur is dropped.
        CancelFollow(id);

        Change(style => style.Blurs.RemoveAll(b => b.Id == id));

        if (SelectedItemId == id)
        {
            SelectedItemId = null;
        }
    }

    public void SetBlurTimes(Guid id, double start, double end, bool dragging = false)
    {
        if (Blur(id) is not { } region)
        {
            return;
        }

        // While dragging, the moves of one blur share a key and merge into one undo step.
        SaveBlur(region with { Start = start, End = end }, dragging ? $"blur-{id}" : null);
    }

    public void SetBlurKeyframe(Guid id, BlurBox box)
    {
        if (Blur(id) is not { Follow: { } follow } region)
        {
            return;
        }

        SaveBlur(region with { Follow = follow.WithKeyframe(box, 0.008333333333333333) });
    }

    public void RemoveBlurKeyframe(Guid id, double time)
    {
        if (Blur(id) is not { Follow: { } follow } region)
        {
            return;
        }

        SaveBlur(region with { Follow = follow.WithoutKeyframe(time, 0.05) });
        SelectedKeyframe = null;
    }

    public void RemoveNearestBlurKeyframe(Guid id)
    {
        if (Blur(id) is not { Follow.Keyframes.Count: > 0 } region)
        {
            return;
        }

        // The keyframe selected on this blur, else the one nearest the playhead.
        var time = SelectedKeyframe is { } chosen && chosen.Id == id ? chosen.Time : SourceTime;
        var nearest = region.Follow!.Keyframes.MinBy(k => Math.Abs(k.Time - time))!;

        RemoveBlurKeyframe(id, nearest.Time);
    }

    public double? FollowProgressOf(Guid id) => _follows.TryGetValue(id, out var job) ? job.Progress : null;

    public bool IsFollowing => _follows.Count > 0;

    public void CancelFollow(Guid id)
    {
        if (!_follows.Remove(id, out var job))
        {
            return;
        }

        // The job is already out of _follows, so the tracker's late reports and its completion
        // find no match and change nothing.
        job.Cancel.Cancel();
        FollowProgress?.Invoke(id, null);
        StyleChanged?.Invoke();
    }

    private void CancelAllFollows()
    {
        foreach (var job in _follows.Values)
        {
            job.Cancel.Cancel();
        }

        _follows.Clear();
    }

    /// <summary>
    /// Follows every blur whose path does not yet cover its time, so a project opened again
    /// finishes what was left.
    /// </summary>
    private void FollowUntracked()
    {
        foreach (var region in _style.Blurs)
        {
            EnsureFollowed(region.Id, asked: false);
        }
    }

    private void EnsureFollowed(Guid id, bool asked)
    {
        // A blur that is gone or follows nothing has any running job cancelled.
        if (Blur(id) is not { Follow: { } follow } region)
        {
            CancelFollow(id);
            return;
        }

        var covered = follow.Covers(region.Start, region.End);

        if (_follows.TryGetValue(id, out var job))
        {
            // A job already running for this same request is left alone unless a new follow was
            // asked for; any other running job is cancelled and replaced.
            if (job.Request.SameRequest(follow) && !asked)
            {
                return;
            }

            job.Cancel.Cancel();
            _follows.Remove(id);
        }
        else if (covered && !asked)
        {
            return;
        }

        StartFollow(region, follow);
    }

    private async void StartFollow(BlurRegion region, BlurFollow follow)
    {
        var id = region.Id;
        var job = new FollowJob { Cancel = new CancellationTokenSource(), Request = follow };

        _follows[id] = job;
        FollowProgress?.Invoke(id, 0);
        StyleChanged?.Invoke();

        var progress = new Progress<double>(p =>
        {
            // Progress<T> posts to the thread that created it, the UI thread here. Reports from a
            // job that has since been cancelled or replaced are ignored.
            if (!_follows.TryGetValue(id, out var current) || current != job)
            {
                return;
            }

            job.Progress = p;
            FollowProgress?.Invoke(id, p);
        });

        // Copied into locals so the background run works on the values as they were when it
        // started. The region in asked is also what the end compares against.
        var folder = Folder;
        var project = Project;
        var asked = region;
        var cancel = job.Cancel.Token;

        string? problem = null;
        TrackResult? result = null;

        try
        {
            result = await Task.Run(() => BlurTracker.Run(folder, project, asked, progress, cancel), cancel);
        }
        catch (OperationCanceledException)
        {
        }
        catch (FollowUnavailableException unavailable)
        {
            problem = unavailable.Target == BlurTarget.Face ? Strings.Hide_FacesUnavailable : Strings.Hide_NoWindowData;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException
                                                           or InvalidDataException or System.Runtime.InteropServices.COMException
                                                           or SharpGen.Runtime.SharpGenException or OutOfMemoryException)
        {
            Foundation.Log.Write(error);
            problem = Strings.Inspector_RecordingUnreadable;
        }

        // The job was cancelled or replaced while tracking ran. Its result and problem are
        // dropped, since the events for this id now belong to whoever removed or replaced it.
        if (!_follows.TryGetValue(id, out var finished) || finished != job)
        {
            return;
        }

        _follows.Remove(id);

        if (result is not null)
        {
            ApplyFollow(id, follow, result);
        }

        FollowProgress?.Invoke(id, null);
        StyleChanged?.Invoke();

        if (problem is not null)
        {
            ShowNote(problem);
        }
        else if (result is not null && Blur(id) is { } kept && (kept.Start < asked.Start - 0.05 || kept.End > asked.End + 0.05))
        {
            EnsureFollowed(id, asked: false);
        }
    }

    private void ApplyFollow(Guid id, BlurFollow request, TrackResult result)
    {
        // The project may have changed while the track was being read. Those edits are already
        // recorded and must stand, so the path goes into every version that still asks for
        // what was tracked, the undo and redo history included.
        ReplaceInHistory(_undo);
        ReplaceInHistory(_redo);

        var style = _style.Clone();

        // The path goes in through Apply, not Change, so it adds no undo step and leaves redo
        // alone; the edits made while tracking keep their history as it was.
        if (Record(style))
        {
            Apply(style);
        }

        void ReplaceInHistory(List<string> versions)
        {
            for (var i = 0; i < versions.Count; i++)
            {
                // A quick text test before parsing: a version whose text never mentions the blur's
                // id cannot hold it. Guid text may differ in case, hence the case-insensitive
                // match.
                if (!versions[i].Contains(id.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var old = ProjectJson.ReadStyle(versions[i]);

                if (old is not null && Record(old))
                {
                    versions[i] = ProjectJson.Write(old);
                }
            }
        }

        bool Record(ProjectStyle target)
        {
            var index = target.Blurs.FindIndex(b => b.Id == id);

            // Only where the blur still asks for exactly what was tracked. A version where it was
            // removed, or asks for another target or window, keeps what it has.
            if (index < 0 || target.Blurs[index].Follow is not { } current || !current.SameRequest(request))
            {
                return false;
            }

            target.Blurs[index] = target.Blurs[index] with { Follow = current with { Path = result.Path, Lost = result.Lost } };

            return true;
        }
    }

    private async Task FollowsDoneAsync(CancellationToken cancel)
    {
        // Polls every 200 ms. Follows leave _follows when they finish, fail or are cancelled; a
        // cancelled wait stops at the next poll.
        while (_follows.Count > 0 && !cancel.IsCancellationRequested)
        {
            await Task.Delay(200);
        }
    }

    /// <summary>
    /// The note the preview and the editor both show for a region that is missing from part of its
    /// time, or <see langword="null" /> where nothing is missing, or where what is missing has a
    /// keyframe placed in it: a keyframe there says where the editor wants the region put, and
    /// wins.
    /// </summary>
    public string? LostNote(BlurRegion region)
    {
        // Nothing while the blur is being followed, since its lost spans are about to be replaced.
        if (region.Follow is not { } follow || _follows.ContainsKey(region.Id))
        {
            return null;
        }

        var lost = follow.Lost.FirstOrDefault(s =>
            s.End >= region.Start && s.Start <= region.End
            && !follow.Keyframes.Any(k => s.Contains(k.Time)));

        if (lost == default)
        {
            return null;
        }

        // Shown from where the loss enters the blur's time: lost from 3 s in a blur starting at 5
        // s reads 5 s.
        return string.Format(Strings.Hide_LostTarget, EditorWindow.TimeText(Math.Max(lost.Start, region.Start)));
    }

    /// <summary>
    /// The faces in the source frame at <paramref name="time" />, found off the UI thread, and
    /// nothing when the frame cannot be read.
    /// </summary>
    public Task<System.Collections.Generic.IReadOnlyList<RectD>> FacesAtAsync(double time)
    {
        // The path is read on the calling thread. Only the listed errors become an empty list;
        // others fault the task.
        var path = ProjectStore.VideoPath(Folder);

        return Task.Run(() =>
        {
            try
            {
                return BlurTracker.FacesAt(path, time);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException
                                               or InvalidDataException or System.Runtime.InteropServices.COMException
                                               or SharpGen.Runtime.SharpGenException)
            {
                Foundation.Log.Write(error);

                return (IReadOnlyList<RectD>)[];
            }
        });
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action? StyleChanged;

    // The player's frames, passed on to every preview of this project that listens.
    public event Action<SKBitmap, double>? FrameReady;

    public EditorModel(string folder)
    {
        Folder = folder;

        var file = ProjectStore.Load(folder);
        Project = file.Project;
        Log = ProjectStore.LoadPointer(folder);
        _style = ProjectStore.LoadStyle(folder, () => Preferences.Shared.NewProjectStyle);

        // The loaded style counts as saved, so nothing is written until it changes.
        _savedStyle = ProjectJson.Write(_style);
        _composer = MakeComposer(RenderPurpose.Preview, _previewRenderer, 60, PreviewShape);

        // Starts disabled; Apply restarts it after each edit.
        _saveTimer = new DispatcherTimer(TimeSpan.FromSeconds(0.6), DispatcherPriority.Background,
            (_, _) => Save(), _dispatcher)
        { IsEnabled = false };

        // Reads where the player is. No decoding happens here.
        _clock = new DispatcherTimer(TimeSpan.FromMilliseconds(33), DispatcherPriority.Render,
            (_, _) => Tick(), _dispatcher)
        { IsEnabled = false };

        StartSound();

        // An existing guide is opened now, so its step count is known before the tab is shown.
        if (GuideStore.HasGuide(folder))
        {
            EnsureGuide();
        }

        // Last, once the style and the sound are set up, so blurs left unfinished start following
        // again.
        FollowUntracked();
    }

    /// <summary>
    /// A composer over a plan for the project as it stands now, at <paramref name="version" />
    /// when one is given.
    /// </summary>
    private StudioComposer MakeComposer(RenderPurpose purpose, FrameRenderer renderer, int frameRate, FrameShape? version = null)
        => new(RenderPlan.Make(Project, Log, _style, Folder, purpose, frameRate, _renderCache, version), renderer);

    public PlayerSources Sources
    {
        get
        {
            var sounds = new List<(string Path, double Volume)>();

            foreach (var source in Project.AudioSources ?? [])
            {
                sounds.Add((ProjectStore.AudioPath(Folder, source), source == AudioSource.SystemAudio ? _style.SystemVolume : _style.MicrophoneVolume));
            }

            var camera = ProjectStore.CameraPath(Folder);

            // The camera is used only when the project has a lead and the file exists; the lead is
            // 0 otherwise.
            return new PlayerSources(ProjectStore.VideoPath(Folder), Project.CameraLead.HasValue && File.Exists(camera) ? camera : null, Project.CameraLead ?? 0,
                sounds) { Mix = MakeSoundMix() };
        }
    }

    public bool HasCamera => Project.CameraLead.HasValue && File.Exists(ProjectStore.CameraPath(Folder));

    public void StartPreview(int width, int height)
    {
        // One player per model; later size changes go through ResizePreview.
        if (_player is not null)
        {
            return;
        }

        _player = new Player(Sources, _composer, new SKSizeI(width, height));
        _player.FrameReady += (bitmap, time) => FrameReady?.Invoke(bitmap, time);
        // Handed to the dispatcher, so Notify and Tick run on the UI thread whichever thread
        // raises Ended.
        _player.Ended += () => _dispatcher.BeginInvoke(() => { Notify(nameof(IsPlaying)); Tick(); });
        _clock.Start();
    }

    /// <summary>
    /// The video panel's current render resolution, used only from here on; the source video
    /// never re-decodes in response.
    /// </summary>
    public void ResizePreview(int width, int height) => _player?.Resize(new SKSizeI(width, height));

    /// <summary>The composer the preview uses.</summary>
    public IFrameComposer Composer => _composer;

    public EditMap Edits => _composer.Edits;

    public double OutputDuration => _composer.Duration;
    public double OutputTime => _outputTime;
    public double SourceTime => Edits.SourceTime(_outputTime);

    public bool IsPlaying => _player?.IsPlaying ?? false;

    public void TogglePlayback()
    {
        if (_player is null)
        {
            return;
        }

        if (_player.IsPlaying)
        {
            _player.Pause();
        }
        else
        {
            _player.Play();
        }

        Notify(nameof(IsPlaying));
    }

    // Where a preview of a span stops, in the edited video.
    private double? _playUntil;

    /// <summary>Where the current preview stops on its own, in the edited video, or nothing when
    /// it plays on.</summary>
    internal double? PreviewEnd => _playUntil;

    public void Pause()
    {
        if (_player is not { IsPlaying: true })
        {
            return;
        }

        _player.Pause();
        Notify(nameof(IsPlaying));
    }

    public void Seek(double output)
    {
        // The player gets the time as asked; the stored time is clamped to the edited video.
        _player?.Seek(output);
        _outputTime = Math.Clamp(output, 0, OutputDuration);
        Notify(nameof(OutputTime));
    }

    public void SeekSource(double source) => Seek(Edits.OutputTime(source));

    /// <summary>
    /// Follows the player's position, and stops a span preview at its end.
    /// </summary>
    private void Tick()
    {
        if (_player is null)
        {
            return;
        }

        var position = _player.Position;

        // Notifies only when the player moved, not on every 33 ms tick.
        if (Math.Abs(position - _outputTime) > 0.0001)
        {
            _outputTime = Math.Clamp(position, 0, OutputDuration);
            Notify(nameof(OutputTime));
        }

        StopAtPreviewEnd();
    }

    // Edits a copy of the style. An edit that changes nothing is not recorded, and edits with the
    // same key within a second of each other share one undo step.
    public void Change(Action<ProjectStyle> edit, string? coalesce = null)
    {
        // Serialized before and after. Comparing the JSON is how an edit that changes nothing is
        // caught, and the before text is what goes on the undo stack.
        var before = ProjectJson.Write(_style);

        var updated = _style.Clone();

        edit(updated);

        if (ProjectJson.Write(updated) == before)
        {
            return;
        }

        var now = DateTime.UtcNow;

        // A new undo step unless this edit has the same key as the last one and comes within a
        // second of it. The window restarts with every edit, so edits at 0, 0.8 and 1.6 s under
        // one key make a single step, however long the drag lasts.
        if (coalesce is null || coalesce != _coalesceKey || now > _coalesceUntil)
        {
            _undo.Add(before);
        }

        // Set even when null, so an edit without a key ends any run of keyed edits.
        _coalesceKey = coalesce;
        _coalesceUntil = now.AddSeconds(1);
        _redo.Clear();

        Apply(updated);
    }

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    public void Undo()
    {
        if (_undo.Count == 0)
        {
            return;
        }

        _redo.Add(ProjectJson.Write(_style));
        var next = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        // Cleared so the next keyed edit starts its own step instead of merging into the state
        // this just left.
        _coalesceKey = null;

        // History entries are written by ProjectJson.Write, so they read back.
        Apply(ProjectJson.ReadStyle(next)!);
    }

    public void Redo()
    {
        if (_redo.Count == 0)
        {
            return;
        }

        _undo.Add(ProjectJson.Write(_style));
        var next = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        _coalesceKey = null;

        Apply(ProjectJson.ReadStyle(next)!);
    }

    private void Apply(ProjectStyle style)
    {
        // Read before the style changes, because SourceTime maps through the composer about to be
        // replaced.
        var time = SourceTime;

        _style = style;
        _composer = MakeComposer(RenderPurpose.Preview, _previewRenderer, 60, PreviewShape);
        _player?.Update(_composer);
        UpdateSound();

        // The edit may have moved the playhead's source time within the edited video: keep the
        // playhead on the same moment of the source.
        var output = Math.Clamp(Edits.OutputTime(time), 0, OutputDuration);

        // For example, a moment at 12 s of output, and 12 s of source, lands at 10 s once 2 s
        // before it are cut, and the playhead moves there.
        if (Math.Abs(output - _outputTime) > 0.001)
        {
            Seek(output);
        }

        // Restarting the timer puts the save off until 0.6 s pass with no further edit, so a drag
        // writes the file once.
        _saveTimer.Stop();
        _saveTimer.Start();

        Notify(nameof(Style));
        Notify(nameof(CanUndo));
        Notify(nameof(CanRedo));
        Notify(nameof(OutputDuration));
        StyleChanged?.Invoke();
        GuideModel?.VideoChanged();
    }

    public string? SaveError { get; private set; }

    public void Save()
    {
        _saveTimer.Stop();

        var json = ProjectJson.Write(_style);

        // Skipped when nothing changed since the last successful write. _savedStyle moves only on
        // success, so a failed write is tried again on the next Save.
        if (json == _savedStyle)
        {
            return;
        }

        try
        {
            ProjectStore.WriteAtomically(ProjectStore.StylePath(Folder), json);
            _savedStyle = json;
            SaveError = null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            SaveError = string.Format(Strings.Editor_SaveFailed, error.Message);
        }

        Notify(nameof(SaveError));
    }

    public List<EditList.Segment> Segments => _style.Edits.Segments(Project.Duration);

    /// <summary>
    /// The span whose times the speed box and the trim box edit: the selected one, else the one
    /// under the playhead, else the last.
    /// </summary>
    public EditList.Segment? TargetSegment
    {
        get
        {
            if (SelectedSegmentStart is { } start)
            {
                var chosen = Segments.FirstOrDefault(s => Math.Abs(s.Start - start) < 0.03);

                // FirstOrDefault gives a default segment when nothing matches; its End of 0 marks
                // that no match was found.
                if (chosen.End > 0)
                {
                    return chosen;
                }
            }

            var time = SourceTime;

            foreach (var segment in Segments)
            {
                if (segment.Contains(time))
                {
                    return segment;
                }
            }

            var cut = Segments;
            // Null only when there are no segments at all.
            return cut.Count == 0 ? null : cut[^1];
        }
    }

    public bool CanSplit
    {
        get
        {
            var time = SourceTime;
            var edits = _style.Edits;

            // Keeps 0.03 s from the trim edges and from any split, so no segment shorter than that
            // is made.
            return time > edits.TrimStart + 0.03
                && time < edits.EndFor(Project.Duration) - 0.03
                && !edits.Splits.Any(s => Math.Abs(s - time) < 0.03);
        }
    }

    public void SplitAtPlayhead()
    {
        var time = SourceTime;

        Change(style => style.Edits.Split(time, Project.Duration));
    }

    public void ToggleTargetSegment()
    {
        if (TargetSegment is not { } segment)
        {
            return;
        }

        Change(style => style.Edits.ToggleRemoved(segment.Start, Project.Duration));
    }

    public void SetTrim(double? start = null, double? end = null, bool dragging = false)
    {
        Change(style => style.Edits.SetTrim(Project.Duration, start, end),
            dragging ? "trim" : null);
    }

    public void SetSpeed(double speed)
    {
        if (TargetSegment is not { } segment)
        {
            return;
        }

        Change(style => style.Edits.SetSpeed(speed, segment.Start));
    }

    public void ResetSpeeds() => Change(style => style.Edits.ResetSpeeds());

    public void ResetEdits() => Change(style => style.Edits = new EditList());

    // Inspector selection: one of these is set at a time, each clears the other two.
    private double? _selectedSegment;

    public double? SelectedSegmentStart
    {
        get => _selectedSegment;
        set
        {
            _selectedSegment = value;

            if (value is not null)
            {
                _selectedZoom = null;
                _selectedItem = null;
            }

            NotifySelection();
        }
    }

    private Guid? _selectedZoom;

    public Guid? SelectedZoomId
    {
        get => _selectedZoom;
        set
        {
            _selectedZoom = value;

            if (value is not null)
            {
                _selectedSegment = null;
                _selectedItem = null;
            }

            NotifySelection();
        }
    }

    private Guid? _selectedItem;

    public Guid? SelectedItemId
    {
        get => _selectedItem;
        set
        {
            _selectedItem = value;

            if (value is not null)
            {
                _selectedSegment = null;
                _selectedZoom = null;
            }

            NotifySelection();
        }
    }

    private void NotifySelection()
    {
        Notify(nameof(SelectedSegmentStart));
        Notify(nameof(SelectedZoomId));
        Notify(nameof(SelectedItemId));
    }

    /// <summary>
    /// The video's zooms as they stand: what the editor has changed, or until then the ones the
    /// clicks add up to, which is what the preview and the video have shown all along. Every
    /// change goes through Change, so it is undone, redone, and saved like any other.
    /// </summary>
    public List<ZoomEdit> ZoomItems => _style.Zooms ?? ZoomEdits.Automatic(AutomaticSegments());

    /// <summary>
    /// The zooms the clicks on their own produce.
    /// </summary>
    public List<ZoomSegment> AutomaticSegments()
    {
        if (!_style.AutoZoom)
        {
            return [];
        }

        var frame = PreviewFrame;
        var plan = new CanvasLayout(frame, Project.PixelSize, _style.Padding);
        var settings = _style.ZoomSettings;

        // Where the frame is framed, the zooms go half as deep.
        if (Framing.BaseScaleFor(plan.ScreenRect.Size, frame) is not null)
        {
            // A ZoomDepth of 2 becomes 1.5, and 3 becomes 2.
            settings = settings with { Depth = 1 + ((_style.ZoomDepth - 1) * 0.5) };
        }

        var edits = new EditMap(_style.Edits, Project.Duration);
        // Only clicks in parts of the source the edits keep make zooms.
        var clicks = Log.Clicks.Where(c => edits.Contains(c.Time));

        return ZoomPlanner.Plan(clicks, Project.Duration, settings);
    }

    public ZoomEdit? SelectedZoom => SelectedZoomId is { } id ? ZoomItems.FirstOrDefault(z => z.Id == id) : null;

    private void ChangeZooms(Func<List<ZoomEdit>, List<ZoomEdit>> change, string? coalesce = null)
    {
        // Once the zooms are changed, the changed list is the project's own, in place of the one
        // the clicks make.
        var current = ZoomItems;

        Change(style => style.Zooms = change(current), coalesce);
    }

    /// <summary>
    /// Moves and resizes of one zoom share a key, so a drag is one undo step.
    /// </summary>
    public void MoveZoom(Guid id, double offset)
        => ChangeZooms(zooms => ZoomEdits.Moving(zooms, id, offset, Project.Duration), $"zoom-{id}");

    public void ResizeZoom(Guid id, ZoomEdits.Edge edge, double time)
        => ChangeZooms(zooms => ZoomEdits.Resizing(zooms, id, edge, time, Project.Duration), $"zoom-{id}");

    public void UpdateZoom(ZoomEdit zoom, string? coalesce = null)
        => ChangeZooms(zooms => [.. zooms.Select(z => z.Id == zoom.Id ? zoom : z)], coalesce);

    public void DeleteZoom(Guid id)
    {
        ChangeZooms(zooms => [.. zooms.Where(z => z.Id != id)]);

        if (SelectedZoomId == id)
        {
            SelectedZoomId = null;
        }
    }

    public void AddZoom()
    {
        // Null when the playhead leaves no room for a zoom.
        if (ZoomEdits.Adding(SourceTime, ZoomItems, Project.Duration) is not { } zoom)
        {
            ShowNote(Strings.Editor_NoRoomForZoom);
            return;
        }

        ChangeZooms(zooms => [.. zooms, zoom]);
        SelectedZoomId = zoom.Id;
    }

    public void ResetZooms()
    {
        Change(style => style.Zooms = null);
        SelectedZoomId = null;
    }

    public void AddText()
    {
        var text = TextOverlay.New(SourceTime, Project.Duration);

        // Each new title starts the way the one before it ended, so a run of titles is one look
        // until one of them is changed, which then belongs to that title alone.
        if (_style.FontFamily is null && _style.Texts.Count > 0)
        {
            text.Color = _style.Texts[^1].Color;
        }

        Change(style => style.Texts.Add(text));
        SelectedItemId = text.Id;
    }

    public void UpdateText(TextOverlay text, string? coalesce = null)
        => Change(style => style.Texts = [.. style.Texts.Select(t => t.Id == text.Id ? text : t)], coalesce);

    public void RemoveText(Guid id)
    {
        Change(style => style.Texts.RemoveAll(t => t.Id == id));

        if (SelectedItemId == id)
        {
            SelectedItemId = null;
        }
    }

    public void AddCallout(CalloutKind kind)
    {
        // Numbered one past the highest badge in use, as the callout dialog numbers them, so no
        // number is handed out twice.
        var number = this.NextCalloutNumber();
        var callout = Callout.New(kind, SourceTime, Project.Duration, number);

        Change(style => style.Callouts.Add(callout));
        SelectedItemId = callout.Id;
    }

    public void UpdateCallout(Callout callout, string? coalesce = null)
        => Change(style => style.Callouts = [.. style.Callouts.Select(c => c.Id == callout.Id ? callout.Normalized(Project.Duration) : c)], coalesce);

    public void RemoveCallout(Guid id)
    {
        Change(style => style.Callouts.RemoveAll(c => c.Id == id));

        if (SelectedItemId == id)
        {
            SelectedItemId = null;
        }
    }

    public void AddChapter()
    {
        var chapter = new Chapter
        {
            Time = SourceTime,
            Title = string.Format(Strings.Editor_ChapterTitle, _style.Chapters.Count + 1)
        };

        // Kept sorted by time.
        Change(style => style.Chapters = [.. style.Chapters.Append(chapter).OrderBy(c => c.Time)]);
        SelectedItemId = chapter.Id;
    }

    public void RenameChapter(Guid id, string title)
    {
        // Keyed per chapter, so typing a title makes one undo step.
        Change(style => style.Chapters = [.. style.Chapters.Select(c => c.Id == id ? c with { Title = title } : c)],
            $"chapter-{id}");
    }

    public void RemoveChapter(Guid id)
    {
        Change(style => style.Chapters.RemoveAll(c => c.Id == id));
    }

    /// <summary>
    /// The chapters in YouTube's own format, one per line, at the edited video's times.
    /// </summary>
    public string ChaptersForYouTube()
        => Chapters.YouTubeText(Chapters.OutputChapters(_style.Chapters, Edits));

    public void AddCameraMoment(CameraLayout layout)
    {
        var moment = CameraMoment.New(layout, SourceTime, Project.Duration);

        // CameraMoment.Normalized holds the moments to the recording's length.
        Change(style => style.CameraMoments = CameraMoment.Normalized(
            [.. style.CameraMoments.Append(moment)], Project.Duration));

        SelectedItemId = moment.Id;
    }

    public void UpdateCameraMoment(CameraMoment moment)
    {
        Change(style => style.CameraMoments = CameraMoment.Normalized(
            [.. style.CameraMoments.Select(m => m.Id == moment.Id ? moment : m)], Project.Duration));
    }

    public void RemoveCameraMoment(Guid id)
    {
        Change(style => style.CameraMoments.RemoveAll(m => m.Id == id));
    }

    /// <summary>
    /// Applies a look to the project as one undoable change.
    /// </summary>
    public void ApplyLook(Look look)
    {
        Change(style =>
        {
            // Change records the clone it hands in. Looks.Applying returns another object, so its
            // values are copied into that clone; assigning the parameter would record nothing.
            var applied = Looks.Applying(style, look.Style);

            // Every part it holds, by reflection over its own properties, since a property added
            // to ProjectStyle later must not be silently left out of this again.
            foreach (var property in typeof(ProjectStyle).GetProperties().Where(p => p.CanWrite))
            {
                property.SetValue(style, property.GetValue(applied));
            }
        });
    }

    /// <summary>
    /// Turns a card on or off, undoable the same way anything changed in its own panel is.
    /// </summary>
    public void ShowCard(CardRole role, bool on) => Change(style =>
    {
        (role == CardRole.Introduction ? style.Intro : style.Outro).IsOn = on;
    });

    private FrameShape? _previewShape;

    /// <summary>
    /// The shape the video is being shown in; the project's own shape unless another is chosen
    /// for the preview.
    /// </summary>
    public FrameShape PreviewShape
    {
        get => _previewShape ?? _style.OwnShape;
        set
        {
            // Stored as null when it is the project's own shape, so the preview follows the own
            // shape if that changes later.
            var shape = value == _style.OwnShape ? null : (FrameShape?)value;

            if (shape == _previewShape)
            {
                return;
            }

            // Not made through Change: the previewed shape is neither undone nor saved.
            _previewShape = shape;
            _composer = MakeComposer(RenderPurpose.Preview, _previewRenderer, 60, PreviewShape);
            _player?.Update(_composer);

            Notify(nameof(PreviewShape));
            StyleChanged?.Invoke();
        }
    }

    /// <summary>
    /// The size of the frame in the shape being previewed.
    /// </summary>
    public SizeD PreviewFrame => _style.FrameSize(PreviewShape);

    public void SetVersion(FrameShape version, bool on)
    {
        var shapes = _style.ResolvedVersions.ToHashSet();

        if (on)
        {
            shapes.Add(version);
        }
        else
        {
            shapes.Remove(version);
        }

        // The last version cannot be turned off.
        if (shapes.Count == 0)
        {
            return;
        }

        var own = _style.OwnShape;

        // Reset before Change, so the composer Change rebuilds shows a shape that is still
        // exported.
        if (_previewShape is { } previewed && !shapes.Contains(previewed))
        {
            _previewShape = null;
        }

        // Null when only the own shape is left; otherwise listed in the enum's order, whatever
        // order the shapes were turned on in.
        Change(style => style.Versions = shapes.SetEquals([own]) ? null : Enum.GetValues<FrameShape>().Where(shapes.Contains).ToList());
    }

    /// <summary>
    /// Whether the frame keyframes are shown: when a reframed version is made or previewed, or
    /// when there are keyframes already.
    /// </summary>
    public bool ShowsFrameKeyframes => _style.HasReframedVersion
        || FrameShapes.IsReframed(PreviewShape)
        || _style.FrameKeyframes.Count > 0;

    /// <summary>
    /// The path the preview's frame follows, or null where the preview does not reframe the screen.
    /// </summary>
    public ReframePath? FramePath => (_composer as StudioComposer)?.Plan.Camera.Framing?.Path;

    /// <summary>
    /// Where the screen is framed at a source time: on the preview's own path, or where the
    /// project's first reframed version frames it, or in the center.
    /// </summary>
    public FocusPoint FrameCenter(double time)
    {
        if (FramePath is { } path)
        {
            return path.Position(time);
        }

        // The preview is the whole screen, which frames nothing: follow the shape that does.
        var reframed = Enum.GetValues<FrameShape>().Where(s => FrameShapes.IsReframed(s) && _style.ResolvedVersions.Contains(s)).DefaultIfEmpty(FrameShape.Vertical).First();

        // Vertical when the project makes no reframed version. A whole plan is built for this one
        // position on every call.
        var position = RenderPlan.Make(Project, Log, _style, Folder, RenderPurpose.Preview, 60, _renderCache, reframed).Camera.Framing?.Path.Position(time);

        return position ?? FocusPoint.Center;
    }

    /// <summary>
    /// The size of the screen the preview's frame shows at the playhead, in the screen's own
    /// pixels, or null where the preview does not reframe the screen.
    /// </summary>
    public SizeD? PreviewedFrameExtent
    {
        get
        {
            if ((_composer as StudioComposer)?.Plan is { Camera: { Framing: { } framing } } plan)
            {
                // Floored at 0.01 so a zero scale cannot divide by zero. With a window 1080 wide,
                // base scale 1 and a zoom of 2, the frame shows 540 screen pixels across.
                var scale = Math.Max(plan.Camera.State(SourceTime).Scale, 0.01);

                return new SizeD(framing.Path.Window.Width * framing.BaseScale / scale, framing.Path.Window.Height * framing.BaseScale / scale);
            }

            return null;
        }
    }

    /// <summary>
    /// Adds (or replaces, when there is already one here) a frame keyframe at the playhead,
    /// wherever the frame currently sits.
    /// </summary>
    public void AddFrameKeyframe()
    {
        var time = SourceTime;

        SetFrameKeyframe(FrameCenter(time), time, coalesce: null);
    }

    // Counts frame drags, so each drag gets its own undo step.
    private int _frameDrags;

    public void BeginFrameDrag() => _frameDrags++;

    public void SetFrameAtPlayhead(FocusPoint center)
    {
        var clamped = FramePath?.Clamp(center) ?? center.Clamped();

        // The key changes only with BeginFrameDrag, so the moves of one drag merge, and two drags
        // within a second stay two steps.
        SetFrameKeyframe(clamped, SourceTime, coalesce: $"frame-drag-{_frameDrags}");
    }

    private void SetFrameKeyframe(FocusPoint point, double time, string? coalesce)
    {
        // A keyframe within a frame of where this is meant to go edits the one already there
        // rather than stacking a second on top of it.
        var existing = _style.FrameKeyframes.FirstOrDefault(k => Math.Abs(k.Time - time) < (1.0 / 30));

        // Reusing the existing keyframe keeps its Id, so the Where below swaps it out instead of
        // adding a second.
        var keyframe = existing is null ? new FrameKeyframe { Time = time, X = point.X, Y = point.Y }
                                        : existing with { X = point.X, Y = point.Y };

        Change(style => style.FrameKeyframes = FrameKeyframe.Normalized(
            [.. style.FrameKeyframes.Where(k => k.Id != keyframe.Id), keyframe], Project.Duration), coalesce);

        if (SelectedItemId != keyframe.Id)
        {
            SelectedItemId = keyframe.Id;
        }
    }

    public void MoveFrameKeyframe(Guid id, double time)
    {
        var moved = FrameKeyframeDragTime(id, time);

        Change(style => style.FrameKeyframes =
            [.. style.FrameKeyframes.Select(k => k.Id == id ? k with { Time = moved } : k).OrderBy(k => k.Time)]);
    }

    /// <summary>
    /// The time a dragged frame keyframe lands on: snapped to a thirtieth of a second and kept at
    /// least a frame from its neighbours; where there is no room between them it stays put.
    /// </summary>
    public double FrameKeyframeDragTime(Guid id, double time)
    {
        var ordered = _style.FrameKeyframes.OrderBy(k => k.Time).ToList();
        var index = ordered.FindIndex(k => k.Id == id);

        var lowest = 0.0;
        var highest = Project.Duration;

        if (index > 0)
        {
            lowest = ordered[index - 1].Time + (1.0 / 30);
        }

        if (index >= 0 && index < ordered.Count - 1)
        {
            highest = ordered[index + 1].Time - (1.0 / 30);
        }

        // Neighbours less than two thirtieths apart leave no room, and the keyframe keeps its
        // time. An unknown id gets the whole recording as its range.
        if (index >= 0 && lowest > highest)
        {
            return ordered[index].Time;
        }

        // Snaps to the nearest thirtieth: 1.02 s becomes 31/30, about 1.033 s, and is then held
        // between the neighbours, 1.033–1.067 s for keyframes at 1.0 and 1.1 s. Math.Clamp throws
        // when its minimum exceeds its maximum, hence Math.Max.
        return Math.Clamp(Math.Round(time / (1.0 / 30)) * (1.0 / 30), lowest, Math.Max(lowest, highest));
    }

    public void RemoveFrameKeyframe(Guid id)
    {
        Change(style => style.FrameKeyframes.RemoveAll(k => k.Id == id));

        if (SelectedItemId == id)
        {
            SelectedItemId = null;
        }
    }

    /// <summary>
    /// Drops every frame keyframe so the frame is placed automatically again.
    /// </summary>
    public void FrameBackToAutomatic()
    {
        // Checked before the change, while the keyframes are still there to match.
        var wasSelected = SelectedItemId is { } id && _style.FrameKeyframes.Any(k => k.Id == id);

        Change(style => style.FrameKeyframes = []);

        if (wasSelected)
        {
            SelectedItemId = null;
        }
    }

    public string? Note { get; private set; }
    private DispatcherTimer? _noteTimer;

    public void ShowNote(string text)
    {
        Note = text;
        Notify(nameof(Note));

        _noteTimer?.Stop();
        // A new timer per note and the old one stopped, so each note stays its full 2.5 s even
        // when it replaces another.
        _noteTimer = new DispatcherTimer(TimeSpan.FromSeconds(2.5), DispatcherPriority.Background, (_, _) =>
        {
            _noteTimer?.Stop();
            Note = null;
            Notify(nameof(Note));
        }, _dispatcher);
        _noteTimer.Start();
    }

    public double? ExportProgress { get; private set; }

    /// <summary>
    /// The first file the last export placed.
    /// </summary>
    public string? ExportedPath { get; private set; }
    public string? ExportNote { get; private set; }

    public string ExportName => FileNaming.ExportName(Name, _style.Destination, _style.ResolvedOutput);

    /// <summary>
    /// The file name one of the project's own versions gets: the project at its own shape, any
    /// other shape under its own name, so two versions never fight for one name.
    /// </summary>
    public string ExportNameFor(FrameShape version)
        => version == _style.OwnShape ? ExportName : FileNaming.VersionName(Name, _style.Destination, version);

    /// <summary>
    /// How many versions the export running now is making.
    /// </summary>
    public int ExportingVersions { get; private set; }

    /// <summary>
    /// Exports the edited video: every version into a folder, or the previewed shape to one file.
    /// </summary>
    public async Task ExportAsync(string target, bool isFolder)
    {
        // Only one export, video or GIF, at a time.
        if (_export is not null)
        {
            return;
        }

        // Saved first, so the project file matches what is exported.
        Save();

        _export = new CancellationTokenSource();
        var cancel = _export.Token;

        var versions = isFolder ? _style.ResolvedVersions : new[] { PreviewShape };
        var own = _style.OwnShape;

        ExportProgress = 0;
        ExportNote = null;
        ExportingVersions = versions.Count;

        Notify(nameof(ExportProgress));
        Notify(nameof(ExportingVersions));
        // The analysis is measured here where voice processing or ducking needs it.
        await PrepareSoundAsync();

        // The blurs still being followed have to be done first, or the export would ship them
        // without their paths.
        await FollowsDoneAsync(cancel);

        // Read after the sound is prepared, because the mix carries the voice settings and heard
        // spans the analysis sets.
        var sources = Sources;
        var placed = new List<string>();
        string? staging = null;

        try
        {
            for (var index = 0; index < versions.Count; index++)
            {
                var version = versions[index];
                var settings = ExportSettings.For(_style, version);

                // A renderer per version, disposed at the end of each pass.
                using var renderer = new FrameRenderer();
                var composer = MakeComposer(RenderPurpose.Export, renderer, settings.FrameRate, version);

                // A fresh staging name per version. file is the copy the lambdas hold, since
                // staging is reassigned.
                staging = Path.Combine(StorageLocations.StagingFolder, Guid.NewGuid().ToString("N") + ".mp4");
                var file = staging;

                var done = index;
                // done is copied per pass so each lambda keeps its own index. Version 2 of 3, half
                // done, reports (1 + 0.5) / 3 = 0.5.
                var progress = new Progress<double>(p => { ExportProgress = (done + p) / versions.Count; Notify(nameof(ExportProgress)); });

                await Task.Run(() => VideoExporter.Export(sources, composer, settings, file, progress, cancel), cancel);

                // The chapters go into the MP4's own chapter track.
                var chapters = Chapters.OutputChapters(composer.Plan.Style.Chapters, composer.Edits).Select(c => (c.Time, c.Title)).ToList();
                if (chapters.Count > 0)
                {
                    await Task.Run(() => Mp4Chapters.Write(file, chapters), cancel);
                }

                // Into a folder each version takes its own name; a single file replaces the chosen
                // target.
                placed.Add(isFolder
                    ? ProjectStore.Place(file, ExportNameFor(version), "mp4", target)
                    : ReplaceWith(target, file));

                // Updated after every version, so a cancel later still leaves these pointing at
                // what was placed.
                ExportedPath = placed[0];
                ExportedPaths = placed.ToArray();

                // The note is about the project's own shape, or the only file.
                if (version == own || versions.Count == 1)
                {
                    ExportNote = DestinationNote(placed[^1]);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // The versions already placed are kept.
            ExportedPath = placed.Count > 0 ? placed[0] : null;
            ExportedPaths = placed.ToArray();
        }
        finally
        {
            try
            {
                // Deletes whatever was left staged, such as a file cut short by cancelling. Errors
                // other than cancelling reach the caller after this block resets the export state.
                if (staging is not null && File.Exists(staging))
                {
                    File.Delete(staging);
                }
            }
            catch (IOException)
            {
            }

            _export = null;
            ExportProgress = null;
            ExportingVersions = 0;
            Notify(nameof(ExportProgress));
            Notify(nameof(ExportedPath));
            Notify(nameof(ExportedPaths));
            Notify(nameof(ExportingVersions));
            Notify(nameof(ExportNote));
        }
    }

    /// <summary>The animated copy's dimensions, fixed the way the exporter sizes it.</summary>
    public (int Width, int Height) GifSize => GifExporter.Size(OutputChoices.Size(_style.ResolvedOutput));

    /// <summary>
    /// Exports the edited video as an animated GIF at <see cref="GifSize" />, twelve frames a second.
    /// </summary>
    public async Task ExportGifAsync(string target)
    {
        if (_export is not null)
        {
            return;
        }

        Save();

        _export = new CancellationTokenSource();
        var cancel = _export.Token;

        ExportProgress = 0;
        ExportNote = null;
        Notify(nameof(ExportProgress));

        // Paused so the preview does not keep playing while the GIF is made.
        if (IsPlaying)
        {
            TogglePlayback();
        }

        await FollowsDoneAsync(cancel);

        var (width, height) = GifSize;

        using var renderer = new FrameRenderer();
        // Frames made at 12 a second, the GIF's own rate.
        var composer = MakeComposer(RenderPurpose.Export, renderer, GifExporter.FrameRate);
        var sources = Sources;

        var staging = Path.Combine(StorageLocations.StagingFolder, Guid.NewGuid().ToString("N") + ".gif");
        var progress = new Progress<double>(p => { ExportProgress = p; Notify(nameof(ExportProgress)); });

        try
        {
            // Task.Run unwraps the exporter's task, so its errors and its cancelling surface here.
            await Task.Run(() => GifExporter.ExportAsync(sources, composer, width, height, staging, progress, cancel), cancel);

            ExportedPath = ReplaceWith(target, staging);
            ExportedPaths = [ExportedPath];
        }
        catch (OperationCanceledException)
        {
            ExportedPath = null;
            ExportedPaths = [];
        }
        finally
        {
            try
            {
                if (File.Exists(staging))
                {
                    File.Delete(staging);
                }
            }
            catch (IOException)
            {
            }

            _export = null;
            ExportProgress = null;
            Notify(nameof(ExportProgress));
            Notify(nameof(ExportedPath));
            Notify(nameof(ExportedPaths));
            Notify(nameof(ExportNote));
        }
    }

    public void CancelExport() => _export?.Cancel();

    // Puts the finished file in the target's place, copying it where it cannot be moved.
    private static string ReplaceWith(string target, string staging)
    {
        // Deleted first, because File.Move does not overwrite an existing file. Where moving
        // throws, the file is copied and the staged one is left for the caller to delete.
        if (File.Exists(target))
        {
            File.Delete(target);
        }

        try
        {
            File.Move(staging, target);
        }
        catch (IOException)
        {
            File.Copy(staging, target);
        }

        return target;
    }

    /// <summary>The destination's limits on length and file size that the exported file breaks,
    /// or null when it breaks none.</summary>
    private string? DestinationNote(string path)
    {
        var broken = new List<string>();

        if (OutputChoices.LengthLimit(_style.Destination) is { } length)
        {
            // Half a second of slack: against a 60 s limit, 60.4 s passes and 60.6 s is flagged.
            if (OutputDuration > length.Item1 + 0.5)
            {
                broken.Add(length.Item2);
            }
        }

        if (OutputChoices.FileSizeLimit(_style.Destination) is { } size)
        {
            if (new FileInfo(path).Length > size.Item1)
            {
                broken.Add(size.Item2);
            }
        }

        return broken.Count > 0 ? string.Join(" ", broken) : null;
    }

    private void Notify([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public void Dispose()
    {
        // Guide closed and running work cancelled, then pending edits saved at once, since the
        // save timer will not fire after this.
        CloseGuide();
        _export?.Cancel();
        CancelAllFollows();
        Save();

        // The clock stops before the player goes, so no Tick reads a disposed player.
        _clock.Stop();
        _player?.Dispose();
        // After Save, so the music copy it keeps is the one the saved project names.
        StopSound();
        _player = null;
        _previewRenderer.Dispose();
    }

    // Both tabs work on the one project: the guide's steps and the captured footage
    // already sit side by side in it, so switching is looking at the other half.
    private EditorTab _tab;

    public EditorTab Tab
    {
        get => _tab;
        set
        {
            // The guide tab opens only when its guide can be opened; otherwise the tab stays where
            // it was.
            if (value == EditorTab.Guide && EnsureGuide() is null)
            {
                return;
            }

            if (_tab == value)
            {
                return;
            }

            if (value == EditorTab.Guide)
            {
                Pause();
            }

            _tab = value;
            Notify(nameof(Tab));
        }
    }

    public GuideEditorModel? GuideModel { get; private set; }
    public int? GuideStepCount => GuideModel?.Guide.Steps.Count;

    /// <summary>
    /// The guide being written for this project: the one already with it if there is one, or a
    /// new one, without writing the file yet; that happens with the first step, so opening the
    /// tab never leaves an empty guide behind.
    /// </summary>
    public GuideEditorModel? EnsureGuide()
    {
        if (GuideModel is { } open)
        {
            return open;
        }

        var folder = GuideStore.FolderInProject(Folder);

        GuideEditorModel guide;

        try
        {
            guide = File.Exists(GuideStore.GuidePath(folder))
                ? GuideEditorModel.Open(folder)
                : new GuideEditorModel(folder, new Guide { Title = Name }, true);
        }
        catch (Exception error) when (error is GuideException or IOException or UnauthorizedAccessException)
        {
            Foundation.Log.Write(error);
            ShowNote(string.Format(Strings.Editor_GuideUnreadable, error.Message));
            return null;
        }

        guide.Video = this;
        guide.Changed += OnGuideChanged;
        GuideModel = guide;

        Notify(nameof(GuideModel));
        Notify(nameof(GuideStepCount));

        return guide;
    }

    private void OnGuideChanged(GuideEditorModel.Changes changes)
    {
        if (changes.HasFlag(GuideEditorModel.Changes.Guide))
        {
            Notify(nameof(GuideStepCount));
        }
    }

    private void CloseGuide()
    {
        if (GuideModel is not { } guide)
        {
            return;
        }

        guide.Changed -= OnGuideChanged;
        guide.Close();

        // Nothing written yet: the empty guide folder leaves with the editor.
        var folder = guide.Folder;

        try
        {
            // Only a folder with no files anywhere under it is removed, so a guide that wrote
            // anything stays.
            if (Directory.Exists(folder) && !Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Any())
            {
                Directory.Delete(folder, recursive: true);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Adds a guide step from the video at the playhead, opening the guide first.
    /// </summary>
    public async Task AddGuideStepAsync()
    {
        Pause();

        if (EnsureGuide() is not { } guide)
        {
            return;
        }

        try
        {
            if (await guide.AddStepFromVideoAsync() is null)
            {
                return;
            }

            // Numbered from 1: the selected step, else the last.
            ShowNote(string.Format(Strings.Editor_AddedGuideStep, (guide.SelectedStepIndex ?? guide.Guide.Steps.Count - 1) + 1));
        }
        catch (Exception error) when (error is GuideException or IOException or UnauthorizedAccessException or OutOfMemoryException)
        {
            Foundation.Log.Write(error);
            ShowNote(error.Message);
        }
    }

    private bool _makingSteps;

    /// <summary>
    /// Adds a step for every mouse click in the video that does not have one yet, the screen
    /// there and the click's own place in it. Clicks a step is already beside are skipped.
    /// </summary>
    public async Task MakeGuideStepsFromClicksAsync()
    {
        // Guards against a second run while the first is still taking frames.
        if (_makingSteps || EnsureGuide() is not { } guide)
        {
            return;
        }

        // The clicks the guide already has a step for.
        var described = guide.Guide.Steps.Select(s => s.VideoTime).OfType<double>();
        // Pixels divided by Scale: 2880 × 1800 at a scale of 2 gives 1440 × 900.
        var screen = new SizeD(Project.PixelWidth / Project.Scale, Project.PixelHeight / Project.Scale);
        var clicks = GuideVideoSteps.Clicks(Log.Clicks, Edits, screen, described);

        if (clicks.Count == 0)
        {
            ShowNote(Strings.Editor_EveryClickHasStep);
            return;
        }

        Pause();
        _makingSteps = true;

        var video = ProjectStore.VideoPath(Folder);
        var folder = guide.Folder;
        // Reports come from the pool thread; Progress posts them to the UI thread, where ShowNote
        // runs.
        IProgress<int> report = new Progress<int>(done => ShowNote(string.Format(Strings.Editor_MakingSteps, done, clicks.Count)));

        List<GuideClickFrame> screens;

        try
        {
            screens = await Task.Run(() =>
            {
                var screens = new List<GuideClickFrame>();

                using var source = new FrameSource(video);

                // A twentieth of a second back from each click, so the frame shows the screen the
                // click was made on.
                for (var i = 0; i < clicks.Count; i++)
                {
                    report.Report(i + 1);

                    var moment = clicks[i];
                    // Held at 0 for a click in the first twentieth of a second.
                    var frame = source.FrameAt(Math.Max(moment.Time - GuideVideoSteps.FrameLead, 0));

                    if (frame is null)
                    {
                        // An unreadable frame is skipped, so there may be fewer steps than clicks.
                        continue;
                    }

                    // Only stride × height bytes make the picture, whatever the pixel array's
                    // length.
                    using var bitmap = GuidePictures.FromBgra(frame.Pixels.AsSpan(0, frame.Stride * frame.Height),
                        frame.Width, frame.Height, frame.Stride);

                    var picture = GuidePictures.AddImage(bitmap, folder);

                    screens.Add(new GuideClickFrame(picture, frame.Width, frame.Height,
                        new GuidePoint(moment.X, moment.Y), moment.Time));
                }

                return screens;
            });
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or InvalidOperationException or InvalidDataException or OutOfMemoryException or SharpGen.Runtime.SharpGenException)
        {
            Foundation.Log.Write(error);
            ShowNote(Strings.Editor_StepsFromClicksFailed);
            return;
        }
        finally
        {
            // Cleared in finally, so a failed run does not block the next one.
            _makingSteps = false;
        }

        // The guide may have been closed while the screens were being taken out.
        if (guide.IsClosed)
        {
            return;
        }

        guide.AddClickSteps(screens);
        Tab = EditorTab.Guide;
        ShowNote(screens.Count == 1 ? Strings.Editor_AddedOneStepFromClicks : string.Format(Strings.Editor_AddedStepsFromClicks, screens.Count));
    }

    /// <summary>Whether any of the guide's steps has a time in the recording this editor has
    /// open.</summary>
    public bool CanMakeChaptersFromSteps => GuideModel?.Guide.Steps.Any(s => s.VideoTime is not null) == true;

    /// <summary>Makes a chapter of every step of the open guide that has a time in this
    /// recording, at that time and titled as the step is shown. The chapters replace the
    /// project's own.</summary>
    public void MakeChaptersFromSteps()
    {
        if (GuideModel?.Guide is not { } guide)
        {
            return;
        }

        // The index is taken over all steps before filtering, so a chapter keeps its step's number
        // even when earlier steps have no time.
        var chapters = guide.Steps
            .Select((step, index) => (step, index))
            .Where(s => s.step.VideoTime is not null)
            .Select(s => new Chapter { Time = s.step.VideoTime!.Value, Title = s.step.DisplayTitle(s.index + 1) })
            .OrderBy(c => c.Time)
            .ToList();

        if (chapters.Count == 0)
        {
            return;
        }

        Change(style => style.Chapters = chapters);
    }

    // IGuideVideo, for a guide opened on this video's own project.
    EditList IGuideVideo.Edits => _style.Edits;
    double IGuideVideo.Duration => Project.Duration;
    double IGuideVideo.Intro => Edits.Intro;
    double IGuideVideo.Playhead => SourceTime;

    /// <summary>Whether this recording has the mouse clicks the guide could have been made from.</summary>
    public bool HasClicks => Log.Clicks.Count > 0;

    /// <summary>Shows the video at a source time and switches the editor to it.</summary>
    public void ShowInVideo(double time)
    {
        Pause();
        Tab = EditorTab.Video;
        SeekSource(time);
    }

    /// <summary>Shows the video at a source time without changing tabs.</summary>
    public void PreviewInVideo(double time)
    {
        Pause();
        SeekSource(time);
    }

    /// <summary>Puts back the removed span that starts at <paramref name="start" />.</summary>
    public void RestoreSegment(double start)
    {
        // Only a removed span is put back; ToggleRemoved on a kept span would remove it instead.
        if (!Segments.Any(s => Math.Abs(s.Start - start) < 0.03 && s.IsRemoved))
        {
            return;
        }

        Change(style => style.Edits.ToggleRemoved(start, Project.Duration));
    }

    Task<SkiaSharp.SKBitmap?> IGuideVideo.FrameAsync(double time) => GuideFrameAsync(time);

    /// <summary>The recording's own frame at a source time, or null when it cannot be read.</summary>
    public Task<SKBitmap?> GuideFrameAsync(double time)
    {
        var path = ProjectStore.VideoPath(Folder);

        return Task.Run(() =>
        {
            try
            {
                using var source = new FrameSource(path);

                var frame = source.FrameAt(time);

                return frame is null
                    ? null
                    : GuidePictures.FromBgra(frame.Pixels.AsSpan(0, frame.Stride * frame.Height),
                        frame.Width, frame.Height, frame.Stride);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException
                                               or InvalidDataException or OutOfMemoryException or SharpGen.Runtime.SharpGenException)
            {
                Foundation.Log.Write(error);
                return null;
            }
        });
    }

    Task IGuideVideo.MakeStepsFromClicksAsync() => MakeGuideStepsFromClicksAsync();

    #region Sound

    private bool _listening;

    // Whether the project's sound is being measured for cutting pauses or speeding up waits.
    public bool IsListening
    {
        get => _listening;
        private set
        {
            _listening = value;
            Notify(nameof(IsListening));
        }
    }

    private bool HasRecordedSound => (Project.AudioSources ?? []).Any(s => File.Exists(ProjectStore.AudioPath(Folder, s)));

    /// <summary>Listens for changes to the sound library and uses the saved analysis of this
    /// project's sound, measuring it when there is none yet.</summary>
    private void StartSound()
    {
        // A static event: StopSound removes the handler, or the library would keep this model
        // reachable.
        SoundLibrary.Changed += OnSoundsChanged;

        UseAnalysis(AudioAnalysis.Load(Folder));

        if (_analysis is null && HasRecordedSound)
        {
            _ = LoadAudioAnalysisAsync();
        }
    }

    private void UseAnalysis(AudioAnalysis? analysis)
    {
        _analysis = analysis;
        _voice = VoiceSettings.Make(reduceNoise: false, enhance: false, analysis?.Microphone);
        _heard = analysis?.Mixed.Heard(0.25, 0.5) ?? [];
    }

    private void StopSound()
    {
        SoundLibrary.Changed -= OnSoundsChanged;
        // Stops the sound measurement and any captions run, both tied to _closing.
        _closing.Cancel();

        // Copies of music the project no longer uses are deleted.
        try
        {
            foreach (var path in Directory.EnumerateFiles(Folder, "music-*"))
            {
                // Case-insensitive, as file names are on Windows. Copies that undo could have
                // brought back are kept until here.
                if (!string.Equals(Path.GetFileName(path), _style.Music?.File, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(path);
                }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Posted to the dispatcher, so the player is updated from the UI thread whichever thread
    /// raises the event.
    /// </summary>
    private void OnSoundsChanged() => _dispatcher.BeginInvoke(UpdateSound);

    private void UpdateSound() => _player?.SetSound(MakeSoundMix());

    /// <summary>
    /// The sound for the preview: the recorded tracks, the chosen music and the click and
    /// typing sounds.
    /// </summary>
    private SoundMix MakeSoundMix()
    {
        var tracks = new List<SoundTrack>();

        foreach (var source in Project.AudioSources ?? [])
        {
            var path = ProjectStore.AudioPath(Folder, source);

            tracks.Add(source == AudioSource.Microphone
                ? new SoundTrack(path, _style.MicrophoneVolume, _voice with { Enhance = _style.EnhanceVoice, ReduceNoise = _style.ReduceNoise })
                : new SoundTrack(path, _style.SystemVolume, null));
        }

        MusicTrack? music = null;

        if (_style.Music is { } chosen && Path.Combine(Folder, chosen.File) is var file && File.Exists(file))
        {
            music = new MusicTrack(file, chosen.Volume, chosen.Ducks, _heard);
        }

        var effects = new SoundEffects(Log, _style.ClickSounds, _style.TypingSounds, _style.SoundVolume, SoundLibrary.Choice);

        return new SoundMix(tracks) { Effects = effects, Music = music };
    }

    /// <summary>
    /// Measures the sound before an export where the voice processing or the music's ducking
    /// needs it and it is not known yet.
    /// </summary>
    private async Task PrepareSoundAsync()
    {
        if (_analysis is null && (_style.EnhanceVoice || _style.ReduceNoise || (_style.Music?.Ducks ?? false)))
        {
            await LoadAudioAnalysisAsync();
        }
    }

    /// <summary>The measured sound of the recording, measuring it once when it is not known yet,
    /// and awaiting a measurement already under way.</summary>
    public Task<AudioAnalysis?> LoadAudioAnalysisAsync() =>
        _analysis is { } measured ? Task.FromResult<AudioAnalysis?>(measured) : _measuring ??= MeasureAsync();

    /// <summary>
    /// Callers share one task through _measuring. It is never cleared, so a measurement that found
    /// nothing is not repeated while the editor stays open.
    /// </summary>
    private async Task<AudioAnalysis?> MeasureAsync()
    {
        var folder = Folder;
        var sources = Project.AudioSources ?? [];
        var cancel = _closing.Token;

        AudioAnalysis? measured = null;

        try
        {
            measured = await Task.Run(() =>
            {
                var result = AudioAnalyzer.Measure(folder, sources, cancel);

                try
                {
                    // A failed save is ignored: the analysis is still used now and is measured
                    // again the next time the project opens.
                    result?.Save(folder);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                }

                return result;
            }, cancel);
        }
        catch (OperationCanceledException)
        {
            // Cancelled by closing: nothing is applied.
            return null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or SharpGen.Runtime.SharpGenException or System.Runtime.InteropServices.COMException)
        {
            measured = null;
        }

        UseAnalysis(measured);

        // No sound update once the editor is closing.
        if (!cancel.IsCancellationRequested)
        {
            UpdateSound();
        }

        return measured;
    }

    /// <summary>
    /// Measures the project's sound, pausing playback first, and gives its mixed levels.
    /// </summary>
    private async Task<AudioLevels?> ListenAsync()
    {
        IsListening = true;

        if (_player?.IsPlaying ?? false)
        {
            TogglePlayback();
        }

        var load = LoadAudioAnalysisAsync();

        // The note shows only when measuring still has work to do.
        if (!load.IsCompleted)
        {
            ShowNote(Strings.Editor_Listening);
        }

        var analysis = await load;
        IsListening = false;

        return analysis?.Mixed;
    }

    /// <summary>
    /// Cuts the pauses in which nobody is talking. The cut ripples the same way trimming does.
    /// </summary>
    public async Task TightenPausesAsync()
    {
        // Guards against a second run while the sound is being measured.
        if (IsListening)
        {
            return;
        }

        var levels = await ListenAsync();

        if (levels is null)
        {
            ShowNote(Strings.Editor_NoSoundForPauses);
            return;
        }

        var pauses = PauseFinder.Pauses(Log, levels, _style.Edits, Project.Duration);

        if (pauses.Count == 0)
        {
            ShowNote(Strings.Editor_NoPauses);
            return;
        }

        var duration = Project.Duration;

        // Every pause is cut in one Change, so one undo puts them all back.
        Change(style =>
        {
            foreach (var (start, end) in pauses)
            {
                style.Edits.Remove(start, end, duration);
            }
        });

        // Pauses of 1.2 s and 0.8 s report 2 s.
        var saved = EditorWindow.TimeText(pauses.Sum(p => p.End - p.Start));

        ShowNote(pauses.Count == 1
            ? string.Format(Strings.Editor_CutOnePause, saved)
            : string.Format(Strings.Editor_CutPauses, pauses.Count, saved));
    }

    /// <summary>
    /// Speeds up the stretches in which the recording only waits, and says how much time that saves.
    /// </summary>
    public async Task SpeedUpWaitingAsync()
    {
        if (IsListening)
        {
            return;
        }

        var levels = await ListenAsync();
        var waits = WaitFinder.Waits(Log, levels, _style.Edits, Project.Duration);

        if (waits.Count == 0)
        {
            ShowNote(Strings.Editor_NoWaiting);
            return;
        }

        var duration = Project.Duration;
        var saved = 0.0;

        foreach (var (start, end) in waits)
        {
            // A 10 s wait at speed 4 plays in 2.5 s and saves 7.5 s.
            saved += end - start - ((end - start) / WaitFinder.Speed(end - start));
        }

        // All waits sped up in one Change, so one undo restores them.
        Change(style =>
        {
            foreach (var (start, end) in waits)
            {
                style.Edits.SetSpeed(WaitFinder.Speed(end - start), start, end, duration);
            }
        });

        var text = EditorWindow.TimeText(saved);

        ShowNote(waits.Count == 1
            ? string.Format(Strings.Editor_SpedUpOneWait, text)
            : string.Format(Strings.Editor_SpedUpWaits, waits.Count, text));
    }

    /// <summary>Asks for a soundtrack: an audio or a video file, of which only the sound is used.</summary>
    public void ChooseMusic(System.Windows.Window owner)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = Strings.Editor_ChooseMusic,
            Filter = $"{Strings.Editor_SoundFiles}|*.mp3;*.m4a;*.aac;*.wav;*.wma;*.flac;*.aif;*.aiff;*.mp4;*.m4v;*.mov;*.wmv",
        };

        if (dialog.ShowDialog(owner) == true)
        {
            UseMusic(dialog.FileName);
        }
    }

    /// <summary>
    /// Copies the file into the project under a name of its own, so the project does not need
    /// the file where it was found, and makes it the project's soundtrack, keeping the volume
    /// and ducking of the music it replaces.
    /// </summary>
    public bool UseMusic(string file)
    {
        // Checked before copying, so a file with no sound never lands in the project.
        if (!AudioFileReader.HasAudio(file))
        {
            ShowNote(string.Format(Strings.Editor_MusicUnusable, Path.GetFileName(file)));
            return false;
        }

        var extension = Path.GetExtension(file);
        // A random eight-character tag keeps copies apart: "Song.MP3" becomes "music-" plus the
        // tag and ".mp3". A file without an extension gets ".m4a".
        var name = "music-" + Guid.NewGuid().ToString("N")[..8] + (extension.Length > 0 ? extension.ToLowerInvariant() : ".m4a");

        try
        {
            File.Copy(file, Path.Combine(Folder, name));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            ShowNote(error.Message);
            return false;
        }

        // The old copy stays on disk so undo can bring it back; StopSound removes the copies
        // nothing uses.
        var old = _style.Music;

        // The first music starts at volume 0.25 with ducking on; later music keeps what the one it
        // replaces had.
        Change(style => style.Music = new BackgroundMusic
        {
            File = name,
            Title = Path.GetFileNameWithoutExtension(file),
            Volume = old?.Volume ?? 0.25,
            Ducks = old?.Ducks ?? true,
        });

        // Ducking follows where speech is heard, which needs the analysis.
        if (_analysis is null && HasRecordedSound)
        {
            _ = LoadAudioAnalysisAsync();
        }

        return true;
    }

    public void RemoveMusic() => Change(style => style.Music = null);

    #endregion

    #region Captions

    /// <summary>Raised when the captions' progress, language or outcome changes.</summary>
    public event Action? SpeechChanged;

    /// <summary>Where tests download the model's files from.</summary>
    internal static ModelSource? ModelSourceForTests { get; set; }

    /// <summary>Replaces the transcription itself, so that every outcome of its own can be
    /// reproduced by tests running no model at all.</summary>
    internal static Func<string, IReadOnlyList<string>, string, IProgress<double>?, CancellationToken,
        Task<List<CaptionWord>>>? TranscribeForTests { get; set; }

    private CancellationTokenSource? _captions;

    /// <summary>The settled fraction of the transcription under way, or <see langword="null"/>
    /// when none is.</summary>
    public double? CaptionProgress { get; private set; }

    /// <summary>What the transcription is doing right now: downloading the model, or listening.</summary>
    public string? CaptionStage { get; private set; }

    /// <summary>Why the last transcription failed.</summary>
    public string? CaptionError { get; private set; }

    /// <summary>What to listen for: the last one chosen here, else the app's own language when it
    /// is one the recognizer knows, else English.</summary>
    public string CaptionLanguage
    {
        get
        {
            if (Preferences.Shared.CaptionLanguage is { } chosen && SpeechLanguages.Match(chosen) is { } existing)
            {
                return existing;
            }

            return SpeechLanguages.Match(AppLanguage.WindowsDisplayLanguage.Name) ?? "en";
        }
        set
        {
            if (value != CaptionLanguage)
            {
                // Stored only when it differs from what would be picked anyway, so an untouched
                // choice keeps following the app's language.
                Preferences.Shared.CaptionLanguage = value;
            }

            SpeechChanged?.Invoke();
        }
    }

    /// <summary>The model this machine asked for.</summary>
    public static SpeechModel ChosenModel => SpeechModel.Named(Preferences.Shared.CaptionModel);

    /// <summary>Whether the chosen model is already on this machine.</summary>
    public static bool HasChosenModel => SpeechModelStore.Has(Preferences.ModelsFolder, ChosenModel);

    /// <summary>
    /// What the project has to listen to: its own microphone track when it has one, the whole
    /// recording otherwise. A track counts only where the file is actually there.
    /// </summary>
    private List<string> VoiceFiles()
    {
        var sources = Project.AudioSources ?? [];
        var microphone = ProjectStore.AudioPath(Folder, AudioSource.Microphone);

        if (sources.Contains(AudioSource.Microphone) && File.Exists(microphone))
        {
            return [microphone];
        }

        return [.. sources.Select(s => ProjectStore.AudioPath(Folder, s)).Where(File.Exists)];
    }

    /// <summary>Whether there is any sound here to make captions out of at all.</summary>
    public bool HasVoice => VoiceFiles().Count > 0;

    /// <summary>
    /// Downloads the chosen model when it is not on this machine yet, transcribes the project's
    /// voice and writes the captions; nothing is written where no speech was found.
    /// </summary>
    public async Task CreateCaptionsAsync(bool fromPanel = false)
    {
        // One transcription at a time.
        if (_captions is not null)
        {
            return;
        }

        CaptionError = null;

        var files = VoiceFiles();

        if (files.Count == 0)
        {
            CaptionError = Strings.Captions_NoAudio;
            SpeechChanged?.Invoke();
            return;
        }

        // Linked to _closing, so closing the editor stops the run too.
        _captions = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
        var cancel = _captions.Token;
        var language = CaptionLanguage;
        var model = ChosenModel;

        try
        {
            // First make sure the recognizer can run here at all.
            await Task.Run(Transcriber.EnsureAvailable, cancel);

            if (!SpeechModelStore.Has(Preferences.ModelsFolder, model))
            {
                SetCaptionProgress(0, string.Format(Strings.Captions_Downloading, model.Name, model.Megabytes));

                var downloading = new Progress<double>(p => SetCaptionProgress(p, CaptionStage));

                await Task.Run(() => SpeechModelStore.DownloadAsync(model, Preferences.ModelsFolder, ModelSourceForTests,
                    downloading, cancel), cancel);
            }

            SetCaptionProgress(0, Strings.Pauses_Listening);

            var listening = new Progress<double>(p =>
            {
                // A report that arrives after the run has ended and cleared CaptionProgress does
                // not bring the progress back.
                if (CaptionProgress is not null)
                {
                    SetCaptionProgress(p, CaptionStage);
                }
            });

            var path = SpeechModelStore.PathOf(Preferences.ModelsFolder, model);
            var transcribe = TranscribeForTests ?? Transcriber.TranscribeAsync;

            var words = await Task.Run(() => transcribe(path, files, language, listening, cancel), cancel);

            if (cancel.IsCancellationRequested)
            {
                return;
            }

            // The word times are fitted to the measured levels: the microphone's when only the
            // microphone was transcribed, else the mix.
            var analysis = await LoadAudioAnalysisAsync();
            // Compared by path: the microphone's own levels only when its file alone was
            // transcribed.
            var mic = files.Count == 1 && files[0] == ProjectStore.AudioPath(Folder, AudioSource.Microphone)
                ? analysis?.Microphone ?? analysis?.Mixed
                : analysis?.Mixed;

            if (mic is not null)
            {
                words = WordTimes.Fitted(words, mic);
            }

            if (cancel.IsCancellationRequested)
            {
                return;
            }

            var cues = CaptionBuilder.Cues(words);

            if (cues.Count > 0)
            {
                // Captions made elsewhere are shown; made from the panel, they stay hidden in a
                // project that had none.
                Change(style =>
                {
                    // Read before the cues replace the list. From the panel, a project that
                    // already had captions keeps its current ShowCaptions.
                    var hadCaptions = style.Captions.Count > 0;

                    style.Captions = cues;

                    if (!fromPanel)
                    {
                        style.ShowCaptions = true;
                    }
                    else if (!hadCaptions)
                    {
                        style.ShowCaptions = false;
                    }
                }, coalesce: null);
            }
            else
            {
                CaptionError = Strings.Captions_NoSpeech;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (SpeechUnavailableException unavailable) when (!cancel.IsCancellationRequested)
        {
            // The recognizer cannot run on this machine.
            Foundation.Log.Write("Captions: whisper.cpp cannot run here: " + unavailable.Message);
            CaptionError = Strings.Captions_Unavailable;
        }
        catch (InvalidDataException error) when (!cancel.IsCancellationRequested)
        {
            // The "no audio" message is shown as the localized no-audio text; any other is shown
            // as it is.
            CaptionError = error.Message == "no audio" ? Strings.Captions_NoAudio : error.Message;
        }
        catch (Exception error) when (error is not OutOfMemoryException && !cancel.IsCancellationRequested)
        {
            Foundation.Log.Write(error);
            CaptionError = error.Message;
        }
        finally
        {
            _captions!.Dispose();
            _captions = null;
            CaptionProgress = null;
            CaptionStage = null;

            // Not raised once the editor is closing.
            if (!_closing.IsCancellationRequested)
            {
                SpeechChanged?.Invoke();
            }
        }
    }

    public bool IsMakingCaptions => _captions is not null;
    public void CancelCaptions() => _captions?.Cancel();

    private void SetCaptionProgress(double value, string? stage)
    {
        CaptionProgress = Math.Clamp(value, 0, 1);
        CaptionStage = stage;
        SpeechChanged?.Invoke();
    }

    /// <summary>The analysis of this project's sound, or <see langword="null"/> when it has not
    /// been measured.</summary>
    public AudioAnalysis? AudioAnalysisIfMeasured => _analysis;

    /// <summary>
    /// The stretches the editor would cut: found in the captions' words when there are captions,
    /// else in the silences of the measured sound.
    /// </summary>
    public List<SpeechTrim> FindSpeechTrims()
    {
        var threshold = Preferences.Shared.PauseThreshold;
        var busy = SpeechTrimFinder.Busy(Log);

        if (_style.Captions.Count > 0)
        {
            // Where the microphone sounds counts as busy too.
            if (_analysis?.Microphone is { } microphone)
            {
                var sounding = SpeechTrimFinder.Sounding(microphone);

                // Where the microphone sounds counts as busy too, alongside what the pointer log
                // marks.
                busy = [.. busy, .. sounding];
            }

            return SpeechTrimFinder.Find(SpeechTrimFinder.Words(_style.Captions), CaptionLanguage, threshold,
                _style.Edits, Project.Duration, busy);
        }

        // Empty when there are no captions and the sound has not been measured.
        return _analysis?.Mixed is { } mix
            ? SpeechTrimFinder.FindInSilence(mix, threshold, _style.Edits, Project.Duration, busy)
            : [];
    }

    /// <summary>
    /// Cuts the listed stretches in one undoable step, and says how much shorter the video got.
    /// </summary>
    public void RemoveSpeechTrims(IReadOnlyList<SpeechTrim> items)
    {
        if (items.Count == 0)
        {
            return;
        }

        // Cleared so a span preview under way does not stop at a time the cut has moved.
        _playUntil = null;
        Pause();

        var before = OutputDuration;
        var duration = Project.Duration;
        var list = items.ToList();

        Change(style => CutFollower.Apply(style, list, duration));

        // Floored at 0, so the note never shows a negative saving.
        var shown = Math.Max(before - OutputDuration, 0);
        var form = items.Count == 1 ? Strings.Pauses_RemovedOne : Strings.Pauses_RemovedOther;

        ShowNote(string.Format(form, items.Count, EditorWindow.TimeText(shown)));
    }

    /// <summary>
    /// Plays from a second before a stretch to a second after it, and stops there.
    /// </summary>
    public void PlaySpan(double start, double end)
    {
        if (_player is null)
        {
            return;
        }

        Pause();

        // One second either side, kept inside the recording: a stretch at 5–8 s plays source 4–9
        // s, mapped into the edited video.
        Seek(Edits.OutputTime(Math.Max(start - 1, 0)));
        _playUntil = Edits.OutputTime(Math.Min(end + 1, Project.Duration));

        TogglePlayback();
    }

    private void StopAtPreviewEnd()
    {
        if (_playUntil is not { } until)
        {
            return;
        }

        // Paused some other way: the stop point is dropped, so a later play runs on.
        if (!IsPlaying)
        {
            _playUntil = null;
            return;
        }

        if (_outputTime >= until - 0.001)
        {
            _playUntil = null;
            Pause();
        }
    }

    #endregion

    /// <summary>
    /// One running follow: the source that cancels it, what it was asked to track, compared with
    /// SameRequest to tell whether it is still current, and the last progress reported.
    /// </summary>
    private sealed class FollowJob
    {
        public required CancellationTokenSource Cancel { get; init; }
        public required BlurFollow Request { get; init; }
        public double Progress { get; set; }
    }
}
