using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TorveTra.Animation;
using TorveTra.Resources;

namespace TorveTra.Home;

/// <summary>One capture's picture, drawn through its animation a frame at a time.</summary>
internal sealed class AnimationPreview : Border
{
    /// <summary>The preview's size relative to the scene it draws.</summary>
    public const double SceneScale = 0.45;

    /// <summary>The scene, clipped to its bounds.</summary>
    readonly Canvas _scene;

    /// <summary>The stage that stands where a capture has settled.</summary>
    readonly Canvas _restingLayer;

    /// <summary>The captures in motion.</summary>
    readonly Canvas _motionLayer;

    /// <summary>The pointer drawn over the scene.</summary>
    readonly PreviewPointer _pointer;

    /// <summary>Each scene's part of the picture, cropped once for every stage to share.</summary>
    readonly BitmapSource[] _pictures;

    /// <summary>The capture's hologram warp, made once per scene when needed.</summary>
    readonly BitmapSource?[] _holograms;

    /// <summary>The clock the animation is drawn at.</summary>
    readonly Stopwatch _clock;

    /// <summary>The handler subscribed to <c>CompositionTarget.Rendering</c>, while the preview is shown.</summary>
    EventHandler? _frame;

    /// <summary>What is drawn where a capture is in motion now.</summary>
    MotionStage? _motion;

    /// <summary>What stands where a capture has stopped, between one motion and the next.</summary>
    MotionStage? _resting;

    /// <summary>Which scene <see cref="_motion"/> is drawn for.</summary>
    int _motionScene = -1;

    /// <summary>Which scene <see cref="_resting"/> is drawn for.</summary>
    int _restingScene = -1;

    /// <summary>The animation whose frames are being shown.</summary>
    public CaptureAnimation Animation { get; private set; }

    /// <summary>Whether the animation is short because the user asked for less motion.</summary>
    public bool Reduced { get; private set; }

    /// <summary>Whether the animation is short — the reduced-motion use, or the none kind.</summary>
    public bool Fades => Reduced || Animation == CaptureAnimation.None;

    /// <summary>How many frames have been drawn.</summary>
    public int Frames { get; private set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="AnimationPreview"/> class.
    /// </summary>
    public AnimationPreview()
    {
        // Every layer is 800 × 500, so all of them draw in the same scene coordinates.
        _scene = new Canvas { Width = 800, Height = 500, ClipToBounds = true };
        _restingLayer = new Canvas { Width = 800, Height = 500, IsHitTestVisible = false };
        _motionLayer = new Canvas { Width = 800, Height = 500, IsHitTestVisible = false };
        _pointer = new PreviewPointer { Width = 800, Height = 500 };
        // There are three scenes, indexed 0 to 2, each with one cached picture and hologram.
        _pictures = new BitmapSource[3];
        _holograms = new BitmapSource?[3];
        _clock = new Stopwatch();
        _motionScene = -1;
        _restingScene = -1;
        Width = 360;
        Height = 225;
        CornerRadius = new CornerRadius(8);
        // Uses the Width and Height set just above. 360 × 225 is the 800 × 500 scene at SceneScale
        // 0.45.
        Clip = new RectangleGeometry(new Rect(0, 0, Width, Height), 8, 8);
        Focusable = false;
        AutomationProperties.SetName(this, Strings.Animation_Preview);

        // Each scene's stage draws its own part of the picture.
        BitmapSource picture = SampleDesktop.Picture;
        for (int scene = 0; scene < 3; scene++)
        {
            MotionRect source = CaptureAnimationPreview.Source(scene);
            // Fractional source coordinates are truncated to whole pixels. The crop is frozen so
            // it is immutable and can be shared by every stage.
            CroppedBitmap cropped = new(picture, new Int32Rect((int)source.X, (int)source.Y, (int)source.Width, (int)source.Height));
            cropped.Freeze();
            _pictures[scene] = cropped;
        }
        _scene.Children.Add(new Image
        {
            Source = picture,
            Width = 800,
            Height = 500,
        });
        // Drawing order: the picture, the resting stage, the pointer, and then the capture in
        // motion above the pointer.
        _scene.Children.Add(_restingLayer);
        _scene.Children.Add(_pointer);
        _scene.Children.Add(_motionLayer);

        // The scene is drawn at 800 × 500 and scaled down to fit, with its aspect kept.
        Viewbox viewbox = new() { Child = _scene, Stretch = Stretch.Uniform };
        Child = viewbox;
        Loaded += (_, _) => Start();
        Unloaded += (_, _) => Stop();
        // Draws the first frame so the preview shows something before it loads.
        ShowAt(0);
    }

    /// <summary>Show the given animation from its beginning.</summary>
    public void Choose(CaptureAnimation animation, bool reduced)
    {
        // Choosing the same thing while it plays keeps the current run, so the refresh on load
        // does not restart it. A stopped clock always restarts.
        if (animation == Animation && reduced == Reduced && _clock.IsRunning)
        {
            return;
        }

        Animation = animation;
        Reduced = reduced;
        Play();
    }

    /// <summary>Start the animation again, from the first frame.</summary>
    public void Play()
    {
        // ShowAt rebuilds a stage only when its scene changes. The previous animation's stages
        // must therefore go first, or they would keep playing.
        ClearStages();
        _clock.Restart();
        ShowAt(0);
    }

    /// <summary>
    /// Begin drawing at the rendering clock's rate while the preview is showing.
    /// </summary>
    void Start()
    {
        // Loaded can fire more than once; this keeps a single Rendering subscription.
        if (_frame is not null)
        {
            return;
        }
        _frame = (_, _) =>
        {
            // While the preview is hidden nothing is drawn, but the clock keeps running.
            if (IsVisible && _clock.IsRunning)
            {
                ShowAt(_clock.Elapsed.TotalSeconds);
            }
        };
        CompositionTarget.Rendering += _frame;
        // Play may already have started the clock. If not, the clock resumes from where Stop
        // paused it, not from zero.
        if (!_clock.IsRunning)
        {
            _clock.Start();
        }
    }

    /// <summary>
    /// Stop drawing and pause the clock.
    /// </summary>
    void Stop()
    {
        if (_frame is not null)
        {
            CompositionTarget.Rendering -= _frame;
        }
        _frame = null;
        _clock.Stop();
    }

    /// <summary>How long the motion that can be seen lasts.</summary>
    double Duration => Fades ? 0.25 : CaptureMotion.Duration(Animation, reduced: false);

    /// <summary>Draw this animation at <paramref name="seconds"/> into itself.</summary>
    public void ShowAt(double seconds)
    {
        CaptureAnimationPreview.Moment moment = CaptureAnimationPreview.At(seconds, Duration);

        // The resting stage is rebuilt only when its scene changes; -1 means no scene is resting.
        if (moment.Resting != _restingScene)
        {
            _restingLayer.Children.Clear();
            _resting = null;
            _restingScene = moment.Resting;
            if (_restingScene >= 0)
            {
                _resting = Stage(_restingScene, CaptureAnimation.None, reduced: false);
                // Progress 1 is the settled end of the motion.
                _resting.Show(1);
                _restingLayer.Children.Add(_resting);
            }
        }

        if (moment.Motion is { } progress)
        {
            if (_motionScene != moment.Scene || _motion is null)
            {
                _motionLayer.Children.Clear();
                _motionScene = moment.Scene;
                // A fading animation plays as a reduced Reveal, whatever was chosen.
                _motion = Fades ? Stage(_motionScene, CaptureAnimation.Reveal, reduced: true) : Stage(_motionScene, Animation, reduced: false);
                _motionLayer.Children.Add(_motion);
            }
            _motion.Show(progress);
        }
        else if (_motion is not null)
        {
            // Once no motion is under way the stage is dropped, so the next motion gets a fresh
            // one.
            _motionLayer.Children.Clear();
            _motion = null;
            _motionScene = -1;
        }

        _pointer.Show(moment);
        Frames++;
    }

    /// <summary>A stage for one of the scenes.</summary>
    MotionStage Stage(int scene, CaptureAnimation animation, bool reduced)
    {
        MotionInput input = StepFlightLayout.PreviewInput(scene);
        BitmapSource? hologram = null;
        if (animation == CaptureAnimation.Hologram && !reduced)
        {
            // Made on first use for each scene and then kept. A reduced stage never needs it.
            hologram = _holograms[scene] ??= HologramBitmap.Make(_pictures[scene]);
        }
        return new MotionStage(_pictures[scene], animation, input, reduced, hologram)
        {
            Width = 800,
            Height = 500,
        };
    }

    /// <summary>Remove every stage.</summary>
    void ClearStages()
    {
        _motionLayer.Children.Clear();
        _restingLayer.Children.Clear();
        _motion = _resting = null;
        // -1 makes the next ShowAt build both stages again.
        _motionScene = _restingScene = -1;
    }
}
