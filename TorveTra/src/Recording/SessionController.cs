using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TorveTra.Foundation;
using TorveTra.Guides;
using TorveTra.Media.Capture;
using TorveTra.Media.Video;
using TorveTra.Model;
using TorveTra.Projects;

namespace TorveTra.Recording;

/// <summary>Records one session at a time.</summary>
public sealed class SessionController
{
    public static SessionController Shared { get; } = new();

    private Session? _session;

    public event Action? StateChanged;

    public bool IsRunning => _session is not null;

    public bool IsPaused => _session?.Paused ?? false;

    public bool IsRecording => _session?.IsCapturing ?? false;

    /// <summary>Starts a session in the chosen mode, or the given one, for the given target.</summary>
    public async void Start(CaptureTarget target, SessionMode? given = null)
    {
        if (_session is not null) return;

        var preferences = Foundation.Preferences.Shared;
        var mode = given ?? preferences.Mode;
        if (!ScreenCapture.IsSupported)
        {
            MessageDialog.Show(AppWindows.Latest, Resources.Strings.Recording_NotSupported, null, System.Windows.MessageBoxImage.Error);
            return;
        }
        // A guide records no video, so it skips the video support check.
        if (mode != SessionMode.Guide && !MediaFoundationCheck.VideosWork(AppWindows.Latest))
            return;

        // A video uses the video settings, and a video with steps uses the Guide settings. A guide
        // alone records no camera, computer sound or microphone.
        var session = new Session(target, mode)
        {
            Camera = mode == SessionMode.Video ? preferences.Camera
                : mode == SessionMode.VideoAndGuide && preferences.GuideCamera,
            SystemAudio = mode == SessionMode.Video ? preferences.SystemAudio
                : mode == SessionMode.VideoAndGuide && preferences.GuideSystemAudio,
            Microphone = mode == SessionMode.Video ? preferences.Microphone
                : mode == SessionMode.VideoAndGuide && preferences.GuideMicrophone,
            StepsOnClick = preferences.StepsOnClick,
        };
        // The session is stored before the first await, so a second Start during startup returns
        // early. IsCapturing stays false until StartAsync ends, so pause, stop and steps are
        // ignored through the countdown.
        _session = session;
        App.IsCapturing = true;
        StateChanged?.Invoke();
        try
        {
            await session.StartAsync();
            StateChanged?.Invoke();
        }
        catch (Exception problem)
        {
            Foundation.Log.Write(problem);
            // A cancelled start is logged and closed without a dialog. Any other failure is
            // reported after cleanup.
            await session.AbandonAsync();
            _session = null;
            App.IsCapturing = false;
            StateChanged?.Invoke();
            if (problem is not OperationCanceledException)
                MessageDialog.Show(AppWindows.Latest, Resources.Strings.Recording_CouldNotStart, problem.Message, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>Pauses, or resumes, the session that is running.</summary>
    public void TogglePause()
    {
        var session = _session;
        if (session is null || !session.IsCapturing) return;
        // A pause from the controls carries no explanation.
        if (session.Paused) session.Resume(); else session.Pause(null);
        StateChanged?.Invoke();
    }

    /// <summary>Makes a step out of what is showing now, in a Guide or a video with steps.</summary>
    public void AddStep() => _session?.AddStep(null);

    /// <summary>Finishes the session, and saves what it gathered.</summary>
    public async void Stop(string? cause = null)
    {
        var session = _session;
        if (session is null || !session.IsCapturing) return;
        try
        {
            var saved = await session.StopAsync();
            // Cleared only after saving finishes, so IsRunning stays true and Start stays blocked
            // while the MP4 and sidecars are written.
            _session = null;
            App.IsCapturing = false;
            StateChanged?.Invoke();
            Home.HomeWindow.RefreshIfShown();
            if (saved is not null) Home.Opener.Open(saved);
            if (cause is not null) MessageDialog.Show(AppWindows.Latest, cause, null, System.Windows.MessageBoxImage.Information);
        }
        catch (Exception problem)
        {
            Foundation.Log.Write(problem);
            _session = null;
            App.IsCapturing = false;
            StateChanged?.Invoke();
            MessageDialog.Show(AppWindows.Latest, Resources.Strings.Recording_CouldNotSave, problem.Message, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>Finishes the session before the app closes, and waits for it to save:
    /// MP4 finalization is asynchronous, so quitting without waiting could cut off an
    /// in-progress capture and leave a corrupt video.</summary>
    public void StopForQuit()
    {
        var session = _session;
        if (session is null || !session.IsCapturing) return;
        try
        {
            // The saving work continues on this dispatcher, so its queue keeps running while
            // the app waits.
            var stopping = session.StopAsync();
            var frame = new DispatcherFrame();
            stopping.ContinueWith(_ => frame.Continue = false, CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            if (!stopping.IsCompleted) Dispatcher.PushFrame(frame);
            stopping.GetAwaiter().GetResult();
        }
        catch (Exception problem)
        {
            Foundation.Log.Write(problem);
        }
        // Quitting does not raise StateChanged.
        _session = null;
        App.IsCapturing = false;
    }

    /// <summary>One recording, and the work that starts and finishes it.</summary>
    private sealed class Session(CaptureTarget target, SessionMode mode)
    {
        public SessionMode Mode { get; } = mode;

        /// <summary>Which tracks this session records, and whether clicks make steps.</summary>
        public bool Camera { get; init; }
        public bool SystemAudio { get; init; }
        public bool Microphone { get; init; }
        public bool StepsOnClick { get; init; }

        /// <summary>Whether the clock is stopped. The gear records only outside pauses.</summary>
        public bool Paused { get; private set; }
        public bool IsCapturing { get; private set; }

        /// <summary>The screen area being recorded, in full-desktop pixels.</summary>
        private Int32Rect Area
            => target.Window is null ? target.Display.Bounds
               : Bounds(target.Window.Handle) ?? target.Window.Bounds;

        /// <summary>The display the capture sits on, for drawing countdowns and the camera.</summary>
        private Int32Rect DisplayArea
            => target.Window is null ? target.Display.Bounds
               : CaptureSources.DisplayOf(target.Window.Handle).Bounds;

        /// <summary>What a window visibly occupies on screen, or null when it is gone.</summary>
        private static Int32Rect? Bounds(nint window)
        {
            if (!Foundation.Native.IsWindow(window)) return null;
            var visible = Foundation.Native.VisibleBounds(window);
            return new Int32Rect(visible.Left, visible.Top, visible.Width, visible.Height);
        }

        /// <summary>Gathers the staging folder and opens the audio, video, camera, and logs.</summary>
        public async Task StartAsync()
        {
            _folder = ProjectStore.MakeStagingFolder(Foundation.StorageLocations.StagingFolder);
            WriteMarker();
            if (Mode != SessionMode.Video)
            {
                _guideFolder = Mode == SessionMode.Guide ? _folder : Guides.GuideStore.FolderInProject(_folder);
                _guide = new Guides.Guide
                {
                    Title = Mode == SessionMode.Guide ? Guides.Guide.DefaultTitle(_started) : Project.DefaultName(_started),
                    Created = _started,
                    SourceName = target.Name,
                };
                Guides.GuideStore.Save(_guide, _guideFolder);
            }
            // The returned action restores the app's windows. It runs when the session stops or is
            // abandoned.
            _restoreWindows = AppWindows.HideAll();

            // Windows draws a border around a capture being made; this asks for it to be
            // left off.
            await ScreenCapture.RequestBorderlessAsync();

            _gpu = GraphicsDevice.Create();
            var capture = target.Window is { } window
                ? ScreenCapture.ForWindow(_gpu, window.Handle)
                : ScreenCapture.ForDisplay(_gpu, target.Display.Handle);

            var frameRate = FrameRateFor();
            var video = Mode != SessionMode.Guide;
            _screen = new ScreenRecorder(_gpu, capture,
                video ? ProjectStore.VideoPath(_folder) : null, frameRate,
                keepsFrames: Mode != SessionMode.Video);
            // The stop is queued on the dispatcher. A repeat stop after the session ends is
            // ignored by Stop's own checks.
            _screen.SourceClosed += () => _dispatcher.BeginInvoke(new Action(() => SessionController.Shared.Stop(
                target.Window is null ? Resources.Strings.Recording_StoppedDisplay : Resources.Strings.Recording_StoppedWindow)));

            // A recorder's refusal to open ends its own track, not the video: the session
            // still saves what it has.
            var automated = AppWindows.Offscreen;
            // With the app's windows offscreen, no camera, sound, input, countdown, hotkey or tray
            // icon is opened.
            if (video && Camera && !automated)
                try { _camera = await CameraRecorder.OpenAsync(ProjectStore.CameraPath(_folder), Foundation.Preferences.Shared.CameraDevice); }
                catch (Exception problem) when (problem is UnauthorizedAccessException or COMException or InvalidOperationException)
                {
                    Foundation.Log.Write(problem);
                    _warnings.Add(problem is UnauthorizedAccessException
                        ? Resources.Strings.Recording_CameraOff : Resources.Strings.Recording_CameraFailed);
                }
            if (video && Microphone && !automated)
                try { _microphone = AudioRecorder.Microphone(ProjectStore.AudioPath(_folder, AudioSource.Microphone), Foundation.Preferences.Shared.MicrophoneDevice); }
                catch (Exception problem) when (problem is COMException or UnauthorizedAccessException or InvalidOperationException)
                {
                    Foundation.Log.Write(problem);
                    _warnings.Add(Resources.Strings.Recording_MicrophoneOff);
                }
            if (video && SystemAudio && !automated)
                try { _systemAudio = AudioRecorder.ComputerAudio(ProjectStore.AudioPath(_folder, AudioSource.SystemAudio)); }
                catch (Exception problem) when (problem is COMException or InvalidOperationException)
                {
                    Foundation.Log.Write(problem);
                    _warnings.Add(Resources.Strings.Recording_ComputerAudioFailed);
                }
            // The camera starts before the countdown, and its first frame is awaited for at most
            // 1.5 s after it.
            if (_camera is not null)
                await _camera.StartAsync();

            var countdown = Foundation.Preferences.Shared.Countdown;
            if (countdown > 0 && !automated)
                await new CountdownWindow(Area).RunAsync(countdown);
            if (_camera is not null && !await _camera.WaitForFirstFrameAsync(TimeSpan.FromSeconds(1.5)))
                Foundation.Log.Write("The camera gave no picture within 1.5 s; the screen starts anyway.");
            if (Foundation.Preferences.Shared.PlaySounds && !automated)
                SessionSounds.PlayStart();

            // Taken just before the screen recorder starts. Elapsed time on the controls counts
            // from here, less pauses.
            _startedAt = RecordingClock.Now;
            // The mapping exists before NoteArea, so the first area is noted at the start.
            _mapping = new PointerMapping(_screen.Width, _screen.Height);
            NoteArea();
            _screen.Start();
            _microphone?.Start();
            _systemAudio?.Start();
            if (_camera is not null)
            {
                _preview = new CameraPreviewWindow(DisplayArea, true);
                _camera.Preview += _preview.Show;
                _preview.Show();
            }
            if (!automated)
            {
                _input = new InputLogger(
                    typing: video && Foundation.Preferences.Shared.RecordTyping,
                    shortcuts: video && Foundation.Preferences.Shared.RecordShortcuts);
                // Clicks make steps only when there is a guide and the preference is on.
                if (Mode != SessionMode.Video && StepsOnClick) _input.Clicked += OnClick;
            }
            if (video) _shapes = new CursorShapeRecorder(_folder);
            if (video && target.Window is null && !automated)
                _windowLog = new WindowLogger(Area, null);
            if (Mode != SessionMode.Video && !automated)
                _hotKey = new AddStepHotKeyWindow(() => _dispatcher.BeginInvoke(new Action(() => AddStep(null))));
            _bar = new ControlBar(Mode, DisplayArea);
            if (automated) AppWindows.PlaceOffscreen(_bar);
            _bar.AddStepClicked += () => AddStep(null);
            _bar.PauseClicked += () => SessionController.Shared.TogglePause();
            _bar.StopClicked += () => SessionController.Shared.Stop();
            _bar.Show();
            if (!automated) _icon = new NotificationIcon(() => SessionController.Shared.Stop());

            // Steps fly to the controls, so the overlay is prepared once the app is idle.
            if (Mode != SessionMode.Video && !automated &&
                Foundation.Preferences.Shared.GuideCaptureAnimation != Animation.CaptureAnimation.None)
                _dispatcher.BeginInvoke(new Action(() =>
                {
                    // The session may have stopped before the app went idle, so the overlay is
                    // prepared only if capture is still on.
                    if (IsCapturing) StepFlight.Prepare(DisplayArea, BarRect());
                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            // Sleep and a locked screen hide the work from the recording, so both pause it.
            Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChanged;
            Microsoft.Win32.SystemEvents.SessionSwitch += OnSessionSwitch;
            _ticker = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background, (_, _) => Tick(), _dispatcher);
            _ticker.Start();
            // Set last, so Tick, Pause and AddStep do nothing until every recorder and window
            // exists. The ticker is already running, but Tick checks this flag.
            IsCapturing = true;
            if (_warnings.Count > 0)
                _icon?.ShowBalloon(Resources.Strings.App_Name, string.Join(" ", _warnings));
        }

        private int FrameRateFor()
        {
            var display = target.Display ?? CaptureSources.DisplayOf(target.Window!.Handle);
            // A rate saved for this display wins over the preferred one, and either is clamped to
            // the rates the display offers.
            var offered = DisplayModes.FrameRateChoices(display.DeviceName);
            return FrameRates.Clamp(
                Foundation.Preferences.Shared.DisplayFrameRates.TryGetValue(display.DeviceName, out var rate)
                    ? rate : FrameRates.Preferred(offered), offered);
        }

        /// <summary>Records where the captured area is now, so pointer positions map into the video.</summary>
        private void NoteArea()
        {
            if (_mapping is null || _screen is null) return;
            var area = Area;
            // A display capture can shrink the picture but never enlarges it. For example, a
            // 3840-pixel-wide display recorded 1920 wide gives 0.5. Max(…, 1) keeps a zero-width
            // area from dividing by zero.
            var scale = target.Window is null
                ? Math.Min(1, (double)_screen.Width / Math.Max(area.Width, 1))
                : _screen.Scale;
            _mapping.Note(RecordingClock.Seconds(RecordingClock.Now), area.X, area.Y, scale);
        }

        private void Tick()
        {
            if (!IsCapturing || _screen is null) return;
            NoteArea();
            // The audio rides the first picture's clock, so it is re-read until the screen
            // has shown something.
            if (!_originSet && _screen.FirstFrame is { } frame)
            {
                // Set once. StopAsync sets the origin again from the same first frame before the
                // tracks are cut.
                _originSet = true;
                _microphone?.SetOrigin(frame);
                _systemAudio?.SetOrigin(frame);
            }
            // Time spent paused is left out of the running total.
            var elapsed = _pauses.ActiveDuration(RecordingClock.Seconds(_startedAt), RecordingClock.Seconds(RecordingClock.Now));
            _elapsed = elapsed;
            ShowSteps();
            _icon?.Update(Paused, elapsed);
            // A failed capture stops the session and keeps what was captured.
            if (_screen.Failure is { } problem)
            {
                Foundation.Log.Write(problem);
                SessionController.Shared.Stop(Resources.Strings.Recording_StoppedFailure);
                return;
            }
            // A window that went away ends the session.
            if (target.Window is { } window && !Foundation.Native.IsWindow(window.Handle))
                SessionController.Shared.Stop(Resources.Strings.Recording_StoppedWindow);
        }

        private void OnPowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            // This event fires on a system thread, so the pause runs on the dispatcher.
            if (e.Mode == Microsoft.Win32.PowerModes.Suspend)
                _dispatcher.Invoke(() => Pause(Resources.Strings.Session_PausedSleep));
        }

        private void OnSessionSwitch(object sender, Microsoft.Win32.SessionSwitchEventArgs e)
        {
            if (e.Reason is Microsoft.Win32.SessionSwitchReason.SessionLock
                or Microsoft.Win32.SessionSwitchReason.RemoteDisconnect
                or Microsoft.Win32.SessionSwitchReason.ConsoleDisconnect)
                // A disconnect also hides the work from the recording, so it pauses the
                // same way a lock does.
                _dispatcher.BeginInvoke(new Action(() => Pause(Resources.Strings.Session_PausedLocked)));
        }

        /// <summary>Pauses the gear: the clock, the audio, and the logs all stop at once.</summary>
        public void Pause(string? explanation)
        {
            // A second pause, or one after capture stopped, is ignored, so the pause timeline
            // never gets two starts in a row.
            if (Paused || !IsCapturing) return;
            var now = RecordingClock.Now;
            Paused = true;
            _pauseExplanation = explanation;
            _pauses.PauseAt(RecordingClock.Seconds(now));
            _screen?.Pause(now);
            _microphone?.Pause(now);
            _systemAudio?.Pause(now);
            _camera?.Pause(now);
            if (_input is not null) _input.Paused = true;
            if (_shapes is not null) _shapes.Paused = true;
            SessionController.Shared.StateChanged?.Invoke();
        }

        public void Resume()
        {
            if (!Paused) return;
            var now = RecordingClock.Now;
            Paused = false;
            _pauseExplanation = null;
            _pauses.ResumeAt(RecordingClock.Seconds(now));
            _screen?.Resume(now);
            _microphone?.Resume(now);
            _systemAudio?.Resume(now);
            _camera?.Resume(now);
            if (_input is not null) _input.Paused = false;
            if (_shapes is not null) _shapes.Paused = false;
        }

        /// <summary>Turns a click the input hook saw into a step, made on the dispatcher.</summary>
        private void OnClick(InputLogger.Press press)
            => _dispatcher.BeginInvoke(new Action(() => AddStep(press)));

        /// <summary>Adds a step from what the gear is showing now, or from a click the
        /// input hook saw at that screen position.</summary>
        public void AddStep(InputLogger.Press? press)
        {
            // Steps are ignored while paused, before capture starts, after it stops, and in a
            // plain video, which has no guide.
            if (!IsCapturing || Paused || _screen is null
                || _guide is not { } guide || _guideFolder is not { } folder) return;
            // A click's step uses a picture from a fixed offset before the press time, so it is
            // taken before the click's effect. A hotkey or button step uses the current moment.
            var when = press?.Time - 300000 ?? RecordingClock.Now;
            // Where the mark goes, on the video's unit square.
            GuidePoint? click = null;
            if (press is { } clicked && _mapping is { } mapping)
            {
                var zoomed = mapping.Map(RecordingClock.Seconds(clicked.Time), clicked.X, clicked.Y);
                // Clicks that map outside the video's unit square, beyond a 0.001 margin, make no
                // step and do not update _lastClick.
                if (zoomed.X is < -0.001 or > 1.001 || zoomed.Y is < -0.001 or > 1.001) return;
                // A click a fingertip from the previous one, in the time a press takes, is
                // the same mark.
                // Two presses under 0.4 s and under 8 pixels apart on both axes are one mark. For
                // example, (100, 100) then (105, 103) 0.2 s later merges. _lastClick moves on even
                // for a merged press, so a chain of close presses stays one mark.
                var sameMark = _lastClick is { } was
                    && RecordingClock.Seconds(clicked.Time - was.Time) < 0.4
                    && Math.Abs(clicked.X - was.X) < 8 && Math.Abs(clicked.Y - was.Y) < 8;
                _lastClick = clicked;
                if (sameMark) return;
                click = new GuidePoint(zoomed.X, zoomed.Y);
            }
            // The frame goes to disk on the pool, so the UI thread does no encoding.
            if (_screen.FrameBefore(when) is not { } frame)
            {
                if (!AppWindows.Offscreen) System.Media.SystemSounds.Beep.Play();
                return;
            }
            // Only a step in a video with steps has a place in the video.
            double? videoTime = Mode == SessionMode.VideoAndGuide && _screen.FirstFrame is { } first
                ? Math.Max(0, RecordingClock.Seconds(when - first) - _pauses.PausedDuration(RecordingClock.Seconds(when)))
                : null;
            var origin = press is null ? Guides.StepOrigin.Timed : Guides.StepOrigin.Clicked;
            // Counted now, so a step still being written is part of the running total.
            _steps++;
            var animation = Foundation.Preferences.Shared.GuideCaptureAnimation;
            var flies = animation != Animation.CaptureAnimation.None
                && !AppWindows.Offscreen;
            if (flies) _flying++;
            ShowSteps();
            // The overlay's context is read on the UI thread.
            var area = Area;
            var display = DisplayArea;
            var controls = BarRect();
            // Each write is chained onto the one before, so step pictures reach disk one at a time
            // and in order. The catch keeps a failed save from faulting the chain that StopAsync
            // and AbandonAsync await.
            _stepWrites = _stepWrites.ContinueWith(_ =>
            {
                try
                {
                    if (flies)
                    {
                        BitmapSource? picture = null;
                        try { picture = StepFlight.Picture(frame.Bgra, frame.Width, frame.Height); }
                        catch (Exception problem) { Foundation.Log.Write(problem); }
                        _dispatcher.BeginInvoke(new Action(() => Fly(animation, picture, area, display, controls)));
                    }
                    Guides.GuideCapture.AddStep(folder, guide, frame.Bgra, frame.Width,
                        frame.Height, frame.Width * 4, click, videoTime, origin);
                }
                catch (Exception problem)
                {
                    Foundation.Log.Write(problem);
                    // A save that fails takes its step back off the count.
                    _dispatcher.BeginInvoke(new Action(() => { _steps = Math.Max(0, _steps - 1); ShowSteps(); }));
                }
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
            SessionSounds.PlayStep();
        }

        /// <summary>Plays the overlay, if this capture is still running and has a picture;
        /// otherwise the step counts at once.</summary>
        private void Fly(Animation.CaptureAnimation animation, BitmapSource? picture,
            Int32Rect area, Int32Rect display, Int32Rect? controls)
        {
            // The step is counted at once when there is no picture, when capture has stopped, or
            // when the flight already landed. Otherwise it is counted on Landed. Either way each
            // flies increment meets exactly one Counted.
            if ((picture is not null && IsCapturing ? StepFlight.Play(animation, picture, area, display, controls) : null)
                is not { HasLanded: false } flight)
            {
                Counted();
                return;
            }
            flight.Landed += Counted;
        }

        /// <summary>A flying step shows on the controls once it lands.</summary>
        private void Counted()
        {
            _flying = Math.Max(0, _flying - 1);
            ShowSteps();
        }

        /// <summary>Puts the time and the count of landed steps on the controls.</summary>
        private void ShowSteps()
            => _bar?.Update(Paused, _elapsed, Math.Max(0, _steps - _flying), _pauseExplanation, Mode);

        /// <summary>Where the gear sits, in the screen's pixels, or null before its window exists.</summary>
        private Int32Rect? BarRect()
            => _bar is not null
               && Foundation.Native.GetWindowRect(new System.Windows.Interop.WindowInteropHelper(_bar).Handle, out var bounds)
               && bounds.Width > 0
               ? new Int32Rect(bounds.Left, bounds.Top, bounds.Width, bounds.Height) : null;

        private Task StepsWritten() => _stepWrites;

        public async Task<string?> StopAsync()
        {
            if (!IsCapturing) return null;
            // Cleared first, so a Stop triggered again by the ticker, source closing or controls
            // returns early. Ticks and steps already queued also do nothing.
            IsCapturing = false;
            // The stop moment is read before any teardown, so closing windows and disposing
            // loggers adds no time to the video.
            var now = RecordingClock.Now;
            _ticker?.Stop();
            Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            Microsoft.Win32.SystemEvents.SessionSwitch -= OnSessionSwitch;
            _hotKey?.Dispose();
            // Any flight still under way ends before the controls close.
            StepFlight.Release();
            CloseWindows();
            _icon?.Dispose();
            _input?.Dispose();
            _shapes?.Dispose();
            _windowLog?.Dispose();
            // The last stretch is still on screen, so it belongs to the trail.
            NoteArea();
            var duration = 0d;
            string? result = null;
            try
            {
                duration = _screen?.Stop(now) ?? 0;
                // Every track shares the screen's origin, so each one is cut to exactly
                // the video's length.
                if (_screen?.FirstFrame is { } timelineOrigin)
                {
                    _microphone?.SetOrigin(timelineOrigin);
                    _systemAudio?.SetOrigin(timelineOrigin);
                }
                var audio = new List<AudioSource>();
                foreach (var (recorder, source) in new (AudioRecorder? Recorder, AudioSource Source)[]
                         { (_systemAudio, AudioSource.SystemAudio), (_microphone, AudioSource.Microphone) })
                    if (recorder is not null)
                    {
                        recorder.Stop(duration);
                        // Only tracks whose file exists on disk are listed in the project.
                        if (File.Exists(ProjectStore.AudioPath(_folder!, source))) audio.Add(source);
                    }
                double? cameraLead = null;
                // The camera's lead is taken only when it stopped cleanly.
                if (_camera is not null && await _camera.StopAsync() && _screen?.FirstFrame is { } cameraOrigin)
                    cameraLead = _camera.Lead(cameraOrigin);
                if (Foundation.Preferences.Shared.PlaySounds && !AppWindows.Offscreen)
                    SessionSounds.PlayStop();

                if (Mode == SessionMode.Guide)
                {
                    // The steps' pictures are written on the pool: nothing is saved until
                    // they all are.
                    await StepsWritten();
                    result = SaveGuide();
                }
                else if (_screen is { FirstFrame: not null } && File.Exists(ProjectStore.VideoPath(_folder!)))
                {
                    // A video with steps uses the video already on disk; its steps folder
                    // is removed when no step was made.
                    if (Mode == SessionMode.VideoAndGuide) await FinishProjectGuide();
                    result = SaveProject(_screen, duration, audio, cameraLead);
                }
            }
            finally
            {
                // Everything is released even when saving throws. The exception then skips
                // DeleteStaging, so the staging folder and its marker stay on disk.
                if (_camera is not null) await _camera.DisposeAsync();
                _microphone?.Dispose();
                _systemAudio?.Dispose();
                _screen?.Dispose();
                _gpu?.Dispose();
                _restoreWindows?.Invoke();
            }
            // Staging is deleted only when nothing was placed. This covers a guide without steps
            // or a video that never got a first frame or file.
            if (result is null) DeleteStaging();
            return result;
        }

        /// <summary>Writes what was recorded as one project: sidecars that belong to the video,
        /// then the folder's place in the library.</summary>
        private string SaveProject(ScreenRecorder screen, double duration, List<AudioSource> audio, double? cameraLead)
        {
            // Non-null here, since StopAsync calls this only after checking FirstFrame.
            var screenOrigin = RecordingClock.Seconds(screen.FirstFrame!.Value);
            var (moves, presses, logged, keys, shortcuts) = _input?.Snapshot()
                ?? (new(), new(), new(), (List<(long Time, KeyKind Kind)>)[], (List<(long Time, string Label)>)[]);
            var (cursorShapes, shapeChanges) = _shapes?.Snapshot() ?? ([], []);
            // The mapping carries every sample and click onto the video's unit square.
            var mapping = _mapping!;
            var pointer = PointerLog.Aligned(
                moves.Select(m => { var t = RecordingClock.Seconds(m.Time); var p = mapping.Map(t, m.X, m.Y); return new PointerSample(t, p.X, p.Y); }),
                presses.Select(c => { var t = RecordingClock.Seconds(c.Time); var p = mapping.Map(t, c.X, c.Y); return new Click(t, p.X, p.Y, c.Button); }),
                screenOrigin, duration,
                cursorShapes,
                shapeChanges.Select(c => c with { Time = RecordingClock.Seconds((long)c.Time) }),
                keys.Select(k => new KeyPress(RecordingClock.Seconds(k.Time), k.Kind)),
                shortcuts.Select(s => new ShortcutPress(RecordingClock.Seconds(s.Time), s.Label)),
                logged.Select(RecordingClock.Seconds),
                _pauses);

            var display = target.Display ?? CaptureSources.DisplayOf(target.Window!.Handle);
            // The area at the video's start sets the saved scale, together with the display's own
            // scale.
            var area = mapping.At(screenOrigin);
            var project = new Project
            {
                Name = Project.DefaultName(_started), Created = _started,
                SourceKind = target.Kind, SourceName = target.Name,
                Duration = duration,
                PixelWidth = screen.Width, PixelHeight = screen.Height,
                Scale = display.Scale * area.Scale,
                AudioSources = audio, CameraLead = cameraLead,
                FramesPerSecond = screen.FrameRate,
            };
            ProjectStore.Save(project, _folder!);
            ProjectStore.Save(pointer, _folder!);
            if (_windowLog is not null)
            {
                var windows = WindowLog.Aligned(
                    _windowLog.Snapshot(mapping.Map, t => mapping.At(t).Scale, screen.Width, screen.Height),
                    screenOrigin, duration, _pauses);
                // The window log is saved only when it holds snapshots.
                if (windows.Snapshots.Count > 0) ProjectStore.Save(windows, _folder!);
            }
            ProjectStore.Save(Foundation.BrandKit.Shared.Started(Foundation.Preferences.Shared.NewProjectStyle, _folder!), _folder!);
            // The thumbnail is written while the folder is still staging.
            Media.Video.Thumbnails.Write(ProjectStore.VideoPath(_folder!),
                ProjectStore.ThumbnailPath(_folder!),
                Math.Min(1, duration / 2), 640);
            // The marker is removed only after every sidecar and the thumbnail are written, just
            // before the folder is placed.
            RemoveMarker();
            return Place(project.Name);
        }

        /// <summary>Saves the steps recorded as a guide on its own.</summary>
        private string? SaveGuide()
        {
            // A guide with no steps is discarded and null is returned, so nothing opens.
            if (_guide is not { Steps.Count: > 0 })
            {
                DeleteStaging();
                MessageDialog.Show(AppWindows.Latest, Resources.Strings.Recording_NoSteps, null,
                    System.Windows.MessageBoxImage.Information);
                return null;
            }
            Guides.GuidePictures.WriteThumbnail(_guide, _folder!);
            RemoveMarker();
            return Place(_guide.DisplayTitle);
        }

        /// <summary>Once every step is written, removes the steps folder of a video with
        /// steps that got none; the video and its tracks stay.</summary>
        private async Task FinishProjectGuide()
        {
            // Steps are counted only after every queued write is done, so a step still being saved
            // is not mistaken for none.
            await StepsWritten();
            if (_guide is { Steps.Count: > 0 } || _guideFolder is null) return;
            try
            {
                if (Directory.Exists(_guideFolder)) Directory.Delete(_guideFolder, true);
            }
            catch (IOException problem)
            {
                Foundation.Log.Write(problem);
            }
        }

        /// <summary>Moves the staged folder to its final place, or leaves it where it is.</summary>
        private string Place(string name)
        {
            // If the move fails, the staging path is returned so the opener still finds the work
            // there.
            try { return ProjectStore.Place(_folder!, name, null, Foundation.StorageLocations.ProjectsFolder); }
            catch (Exception problem) when (problem is IOException or UnauthorizedAccessException)
            {
                Foundation.Log.Write(problem);
                MessageDialog.Show(AppWindows.Latest,
                    string.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.Strings.Recording_KeptInStaging, Foundation.StorageLocations.ProjectsFolder),
                    _folder, System.Windows.MessageBoxImage.Warning);
                return _folder!;
            }
        }

        /// <summary>Finishes a session that never produced anything to keep.</summary>
        public async Task AbandonAsync()
        {
            // There is no IsCapturing check here, since StartAsync may have failed partway. Every
            // field is null-checked, and a stop that throws is ignored so the rest still runs.
            IsCapturing = false;
            _ticker?.Stop();
            Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            Microsoft.Win32.SystemEvents.SessionSwitch -= OnSessionSwitch;
            _hotKey?.Dispose();
            StepFlight.Release();
            CloseWindows();
            _icon?.Dispose();
            _input?.Dispose();
            _shapes?.Dispose();
            _windowLog?.Dispose();
            try { _screen?.Stop(RecordingClock.Now); } catch (Exception) { }
            if (_camera is not null) await _camera.DisposeAsync();
            _microphone?.Dispose();
            _systemAudio?.Dispose();
            _screen?.Dispose();
            _gpu?.Dispose();
            // Pending step writes finish before the staging folder they write into is deleted.
            await StepsWritten();
            _restoreWindows?.Invoke();
            DeleteStaging();
        }

        private void CloseWindows()
        {
            if (_bar is not null) WindowClosing.CloseSafely(_bar);
            if (_preview is not null) WindowClosing.CloseSafely(_preview);
        }

        /// <summary>The file that marks the staging folder as a session in progress.</summary>
        private string MarkerPath => Path.Combine(_folder, "session.json");

        private void WriteMarker()
        {
            try
            {
                // Failing to write the marker does not stop the session.
                File.WriteAllText(MarkerPath, JsonSerializer.Serialize(new SessionRecovery.Marker(Mode.ToString(), _started, target.Name)));
            }
            catch (IOException) { }
        }

        private void RemoveMarker()
        {
            try { File.Delete(MarkerPath); }
            catch (IOException) { }
        }

        private void DeleteStaging()
        {
            try
            {
                if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
            }
            catch (IOException) { }
        }

        /// <summary>
        /// Fixed when the session is made, and used for the default names and creation time.
        /// </summary>
        private readonly DateTime _started = DateTime.Now;
        private string _folder = "";
        private GraphicsDevice? _gpu;
        private ScreenRecorder? _screen;
        private AudioRecorder? _systemAudio, _microphone;
        private CameraRecorder? _camera;
        private InputLogger? _input;
        private CursorShapeRecorder? _shapes;
        private WindowLogger? _windowLog;
        private ControlBar? _bar;
        private CameraPreviewWindow? _preview;
        private NotificationIcon? _icon;
        private AddStepHotKeyWindow? _hotKey;
        private DispatcherTimer? _ticker;
        private Action? _restoreWindows;

        /// <summary>Maps screen points into the video's pixels over time.</summary>
        private PointerMapping? _mapping;
        private bool _originSet;

        /// <summary>The recording clock's reading when this session began.</summary>
        private long _startedAt;

        /// <summary>Steps taken, and those of them still flying to the controls.</summary>
        private int _steps, _flying;

        /// <summary>The time recorded so far outside pauses, as the last tick saw it.</summary>
        private double _elapsed;

        /// <summary>The guide being written, alongside the video or on its own.</summary>
        private Guides.Guide? _guide;
        private string? _guideFolder;

        /// <summary>Steps are written one at a time on the pool, so the capture never waits
        /// on encoding.</summary>
        private Task _stepWrites = Task.CompletedTask;

        /// <summary>The press the last step at a click came from: two at nearly the same
        /// place and time are one mark.</summary>
        private InputLogger.Press? _lastClick;

        /// <summary>Why the last pause began, shown on the controls.</summary>
        private string? _pauseExplanation;

        private readonly PauseTimeline _pauses = new();
        private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
        private readonly List<string> _warnings = [];
    }
}
