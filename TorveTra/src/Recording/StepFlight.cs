/*
 * Animates a captured picture across WPF windows: one overlay covering the display carries the
 * travelling picture, and two card windows share a single slot where the picture comes to rest.
 * Play converts the capture area into display DIPs, queues a StepFlight and subscribes Tick to
 * CompositionTarget.Rendering. Tick moves the head flight through Starting, Flying, Landed and
 * Holding, then fades each shown card until it ends. All flights share static state: the waiting
 * queue, one flying flight, one pending reduced card, the overlay, and the two card windows
 * together with the flight each one shows. FlightOverlay supplies topmost, click-through, layered
 * windows whose Alpha the flights switch between 0 and 255.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using SkiaSharp;
using TorveTra.Animation;
using TorveTra.Foundation;

namespace TorveTra.Recording;

/// <summary>
/// Shows a captured picture travelling from the captured area to its card, then shows the card until it fades.
/// </summary>
internal sealed class StepFlight
{
    /// <summary>The picture's longest side in pixels; larger captures are scaled down to it.</summary>
    public const int PictureSide = 1600;

    /// <summary>
    /// DIP padding that Slot adds around the union of both card shapes.
    /// </summary>
    public const double CardMargin = 32;

    public CaptureAnimation Animation { get; }

    /// <summary>The picture fades in on the card rather than travelling to it.</summary>
    public bool Reduced { get; }

    /// <summary>
    /// The default reads the WPF ClientAreaAnimation setting. Play evaluates it once per flight,
    /// and a false result makes that flight reduced.
    /// </summary>
    public static Func<bool> AnimationEffects { get; set; } = () => System.Windows.SystemParameters.ClientAreaAnimation;

    /// <summary>
    /// Read in FlightOverlay.Setup when a window's source is initialized. When false, the overlay
    /// window is excluded from capture, so changing the value later does not affect windows that
    /// are already set up.
    /// </summary>
    public static bool FlightShownInCaptures { get; set; }

    public static bool CardShownInCaptures { get; set; }

    /// <summary>
    /// When set, Now reads this clock instead of Watch, and StartTicking does not subscribe, so
    /// Tick has to be called directly.
    /// </summary>
    internal static Func<double>? TestClock { get; set; }

    /// <summary>
    /// Lets Play go ahead even while AppWindows.Offscreen is true.
    /// </summary>
    internal static bool FlyOffscreen { get; set; }

    /// <summary>
    /// Seconds, from TestClock when it is set or from a stopwatch started with the type.
    /// </summary>
    private static double Now => TestClock?.Invoke() ?? Watch.Elapsed.TotalSeconds;

    internal static FlightOverlay? Overlay => s_overlay;

    internal static double Scale => s_scale;

    internal MotionInput Input => _input;

    internal static IReadOnlyList<FlightOverlay?> Cards => s_cards;

    /// <summary>
    /// Layout in DIPs relative to the display's top-left corner, used by the overlay's MotionStage.
    /// </summary>
    private readonly MotionInput _input;

    /// <summary>
    /// The same layout shifted by the slot offset, so its rectangles are relative to the card
    /// window's own origin.
    /// </summary>
    private readonly MotionInput _cardInput;

    private static FlightOverlay? s_overlay;
    /// <summary>
    /// Pixel rectangle the overlay was last opened on. Prepare reopens the overlay whenever the
    /// requested display differs.
    /// </summary>
    private static System.Windows.Int32Rect s_display;

    /// <summary>
    /// DPI scale of the overlay. Dividing physical pixels by it gives DIPs.
    /// </summary>
    private static double s_scale = 1;

    /// <summary>
    /// Pixel rectangle both card windows currently occupy.
    /// </summary>
    private static System.Windows.Int32Rect s_slot;

    /// <summary>Captures, in order, not traveling.</summary>
    private static readonly Queue<StepFlight> s_waiting = new();

    /// <summary>
    /// The one flight currently on the overlay, or null.
    /// </summary>
    private static StepFlight? s_flying;

    /// <summary>
    /// Kept so StopTicking can remove the same delegate; non-null means Rendering is subscribed.
    /// </summary>
    private static EventHandler? s_ticking;

    /// <summary>
    /// A reduced flight whose card content is loaded but still transparent; the next Tick shows it.
    /// </summary>
    private static StepFlight? s_fading;

    /// <summary>
    /// Set false when a flight takes the overlay and again when OverlayGone empties it. Tick sets
    /// it true only on a frame with nothing flying, so a new flight starts at least one frame after
    /// the overlay was emptied.
    /// </summary>
    private static bool s_overlayClear = true;

    private static readonly Stopwatch Watch = Stopwatch.StartNew();

    /// <summary>
    /// Two card windows, so one card can be prepared while the other is still showing.
    /// </summary>
    private static readonly FlightOverlay?[] s_cards = new FlightOverlay?[2];

    /// <summary>
    /// Index-aligned with s_cards: the flight whose card is visible in each window.
    /// </summary>
    private static readonly StepFlight?[] s_carded = new StepFlight?[2];

    /// <summary>
    /// Index into s_cards, or -1 until a window is chosen.
    /// </summary>
    private int _window = -1;

    public long RequestedAt { get; } = Stopwatch.GetTimestamp();

    private Stages _stage;

    private readonly System.Windows.Media.Imaging.BitmapSource _picture;

    /// <summary>
    /// Now at the first visible frame; flight progress is measured from it.
    /// </summary>
    private double _clockStart;

    /// <summary>
    /// Now when the card became visible (or when the flight landed without a card). TickCard times
    /// the fade from it.
    /// </summary>
    private double _landedAt;

    private double _progress;

    /// <summary>
    /// Stage on the overlay. It is null after OverlayGone, and TickFlight does nothing while it is
    /// null.
    /// </summary>
    private MotionStage? _motion;

    public bool HasLanded { get; private set; }

    public bool IsOver => _stage == Stages.Over;
    /// <summary>
    /// Card frame in physical screen pixels, rounded from the DIP layout.
    /// </summary>
    public System.Windows.Int32Rect CardPixels { get; }

    public long StartedAt { get; private set; }

    public long LandedAt { get; private set; }

    public long OverlayGoneAt { get; private set; }

    public double Progress => Volatile.Read(ref _progress);

    /// <summary>
    /// Counted on each TickFlight call that passes its guard, including the calls that only change
    /// stage.
    /// </summary>
    public int Frames { get; private set; }

    public TimeSpan FrameTime { get; private set; }

    public TimeSpan LongestFrame { get; private set; }

    /// <summary>
    /// Raised at most once, from Land.
    /// </summary>
    public event Action? Landed;

    /// <summary>
    /// Instances come only from Play, which computes both inputs and the card pixels.
    /// </summary>
    private StepFlight(CaptureAnimation animation, bool reduced, System.Windows.Media.Imaging.BitmapSource picture,
        MotionInput input, MotionInput cardInput, System.Windows.Int32Rect cardPixels)
    {
        Animation = animation;
        Reduced = reduced;
        _picture = picture;
        _input = input;
        _cardInput = cardInput;
        CardPixels = cardPixels;
    }

    /// <summary>
    /// Opens the overlay over <paramref name="display" /> and the card windows at their slot, reopening them where the
    /// display or the slot changed.
    /// </summary>
    public static void Prepare(System.Windows.Int32Rect display, System.Windows.Int32Rect? controls)
    {
        // A zero-size display is ignored and nothing is opened.
        if (display.Width <= 0 || display.Height <= 0)
        {
            return;
        }
        try
        {
            // The overlay is (re)opened when it is missing, closed, or the display has moved or
            // resized.
            if (s_overlay is null || !s_overlay.IsOpen || s_display != display)
            {
                // Flights and cards are laid out for the old display, so they are all ended before
                // anything moves.
                if (s_flying is not null || s_carded.Any(c => c is not null))
                {
                    FinishAll();
                }
                // An open window is reused and only repositioned. A new window has no content, so
                // it counts as clear.
                if (s_overlay is null || !s_overlay.IsOpen)
                {
                    s_overlay = new FlightOverlay(card: false);
                    s_overlayClear = true;
                }
                s_overlay.Open(display);
                s_display = display;
                // Clamped at 0.5: a reported scale of 0.25 still converts 100 px to 200 DIPs, not
                // 400.
                s_scale = Math.Max(s_overlay.Scale, 0.5);
            }
            var slot = Slot(display, controls, s_scale);
            // Card windows are rebuilt when the slot changed or either window is missing or
            // closed.
            if (slot != s_slot || s_cards.Any(c => c is null || !c.IsOpen))
            {
                // A flying flight already holds a card window with content sized for the old slot.
                if (s_flying is not null)
                {
                    FinishAll();
                }
                // Clears every window before reopening, which also marks the shown flights Over.
                for (var i = 0; i < s_cards.Length; i++)
                {
                    EndCard(i);
                }
                for (var i = 0; i < s_cards.Length; i++)
                {
                    if (s_cards[i] is null || !s_cards[i]!.IsOpen)
                    {
                        s_cards[i] = new FlightOverlay(card: true);
                    }
                    s_cards[i]!.Open(slot);
                }
                s_slot = slot;
            }
        }
        catch (Exception ex)
        {
            // Failures are logged and not thrown; callers check the windows afterwards, as Play
            // does.
            Log.Write(ex);
        }
    }

    /// <summary>Ends every flight and card and closes all windows.</summary>
    public static void Release()
    {
        // Flights end before any window closes, and ticking stops so no frame runs against closed
        // windows.
        FinishAll();
        StopTicking();
        if (s_overlay is not null)
        {
            WindowClosing.CloseSafely(s_overlay);
        }
        s_overlay = null;
        for (var i = 0; i < s_cards.Length; i++)
        {
            if (s_cards[i] is { } card)
            {
                WindowClosing.CloseSafely(card);
            }
            s_cards[i] = null;
        }
        (s_display, s_slot) = (default, default);
        s_overlayClear = true;
    }

    /// <summary>
    /// Show <paramref name="picture" /> travelling from <paramref name="area" /> to its card, or return null to open nothing.
    /// If <paramref name="controls" /> is given, the card keeps clear of them.
    /// </summary>
    public static StepFlight? Play(CaptureAnimation animation, System.Windows.Media.Imaging.BitmapSource picture,
        System.Windows.Int32Rect area, System.Windows.Int32Rect display, System.Windows.Int32Rect? controls)
    {
        // Returns null for the Flash animation, while offscreen unless FlyOffscreen is set, or for
        // an empty display.
        if (animation == CaptureAnimation.Flash || AppWindows.Offscreen && !FlyOffscreen
            || display.Width <= 0 || display.Height <= 0)
        {
            return null;
        }
        try
        {
            Prepare(display, controls);
            // Prepare may have logged a failure and left a window missing.
            if (s_overlay is null || s_cards.Any(c => c is null))
            {
                return null;
            }
            var scale = s_scale;
            // Pixels to DIPs relative to the display. Example: a display at X=1920 with scale 1.5
            // and an area at X=2070, 300 wide gives X=100 and width 200.
            MotionRect Dips(System.Windows.Int32Rect r) => new((r.X - display.X) / scale, (r.Y - display.Y) / scale, r.Width / scale, r.Height / scale);
            var screen = new MotionRect(0, 0, display.Width / scale, display.Height / scale);
            var source = Dips(area);
            // Clips the source to the visible display.
            source = MotionRect.FromEdges(Math.Max(source.Left, 0), Math.Max(source.Top, 0),
                Math.Min(source.Right, screen.Right), Math.Min(source.Bottom, screen.Bottom));
            // Anything under 4 DIPs per side after clipping, such as an area entirely off the
            // display, has nothing to fly.
            if (source.Width < 4 || source.Height < 4)
            {
                return null;
            }
            // The controls rectangle shrinks by 12 DIPs per side before it is handed to the layout
            // as the region to keep clear.
            var clear = controls is { } c ? Dips(c).Inflate(-12) : (MotionRect?)null;
            var input = StepFlightLayout.Input(screen, source, clear, picture.PixelWidth, picture.PixelHeight);
            // Offset of the slot within the display in DIPs. Example: a slot at X=1600 px on a
            // display at X=0 with scale 2 gives a shift of 800.
            var shift = (s_slot.X - display.X) / scale;
            var top = (s_slot.Y - display.Y) / scale;
            var cardInput = input with
            {
                Screen = input.Screen.Offset(-shift, -top),
                Source = input.Source.Offset(-shift, -top),
                Card = input.Card.Offset(-shift, -top),
                CardFrame = input.CardFrame.Offset(-shift, -top)
            };
            // The card frame is converted back to physical pixels for CardPixels.
            var frame = input.CardFrame;
            var cardPixels = new System.Windows.Int32Rect(
                display.X + (int)Math.Round(frame.X * scale), display.Y + (int)Math.Round(frame.Y * scale),
                (int)Math.Round(frame.Width * scale), (int)Math.Round(frame.Height * scale));
            var flight = new StepFlight(animation, reduced: !AnimationEffects(), picture, input, cardInput, cardPixels);
            s_waiting.Enqueue(flight);
            // Starts at once only when the overlay is idle and clear. Otherwise Tick dequeues the
            // flight in order later.
            if (s_flying is null && s_overlayClear)
            {
                StartNext();
            }
            // Ticking is needed even when the flight is queued, because Tick drives the queue and
            // the cards.
            StartTicking();
            return flight;
        }
        catch (Exception ex)
        {
            Log.Write(ex);
            return null;
        }
    }

    /// <summary>Ends the flying, waiting and fading flights and empties every card.</summary>
    public static void FinishAll()
    {
        try
        {
            // s_flying is cleared before Land, so the flight is already detached from the overlay
            // when Landed is raised.
            if (s_flying is { } flying)
            {
                s_flying = null;
                flying.Land(Now, cardShown: false);
                flying.OverlayGone();
                flying._stage = Stages.Over;
            }
            // Flights that never started still land, so each raises Landed once and reports
            // Progress 1.
            while (s_waiting.TryDequeue(out var flight))
            {
                flight.Land(Now, cardShown: false);
                flight._stage = Stages.Over;
            }
            // The pending reduced card is not yet in s_carded. Its window content is cleared by
            // the EndCard loop below, which clears all windows.
            if (s_fading is { } fade)
            {
                s_fading = null;
                fade._stage = Stages.Over;
            }
            for (var i = 0; i < s_cards.Length; i++)
            {
                EndCard(i);
            }
        }
        catch (Exception ex)
        {
            Log.Write(ex);
        }
    }

    /// <summary>Starts the next waiting flight, or fades its card in under reduced effects.</summary>
    private static void StartNext()
    {
        // At most one flight is dequeued per call, and none while a reduced card is still waiting
        // to be shown.
        if (s_fading is null && s_overlay is { } overlay && s_waiting.TryDequeue(out var flight))
        {
            // Reduced flights skip the overlay and go straight to a card window.
            if (flight.Reduced)
            {
                flight.FadeIn();
            }
            else
            {
                s_flying = flight;
                s_overlayClear = false;
                // The stage is sized to the whole display in DIPs, matching the _input
                // coordinates.
                flight._motion = new MotionStage(flight._picture, flight.Animation, flight._input, reduced: false)
                {
                    Width = s_display.Width / s_scale,
                    Height = s_display.Height / s_scale
                };
                // The overlay stays transparent with the picture at progress 0. The Starting tick
                // makes it visible on the next frame.
                overlay.Alpha = 0;
                overlay.Content = flight._motion;
                flight._motion.Show(0);
                // The card window is chosen and loaded with the finished card now, but it stays
                // transparent until ShowCard runs on landing.
                flight._window = FreeCard();
                var card = s_cards[flight._window]!;
                card.Alpha = 0;
                card.Content = CardStage(flight, CaptureAnimation.Flash, reduced: false);
                flight._stage = Stages.Starting;
                overlay.ToTop();
            }
        }
    }

    /// <summary>
    /// Builds a stage on the card window, sized to the slot in DIPs and using the slot-relative
    /// input. A full card is shown at progress 1. A reduced card starts at 0, and TickCard advances
    /// it.
    /// </summary>
    private static MotionStage CardStage(StepFlight flight, CaptureAnimation animation, bool reduced)
    {
        var stage = new MotionStage(flight._picture, animation, flight._cardInput, reduced)
        {
            Width = s_slot.Width / s_scale,
            Height = s_slot.Height / s_scale
        };
        stage.Show(!reduced ? 1 : 0);
        return stage;
    }

    /// <summary>A card window that shows no card, or else the one whose card landed first.</summary>
    private static int FreeCard()
    {
        if (s_carded[0] is null)
        {
            return 0;
        }
        return s_carded[1] is null ? 1 : s_carded[0]!.LandedAt > s_carded[1]!.LandedAt ? 1 : 0;
    }

    /// <summary>
    /// The reduced path: the card is loaded invisibly, the flight lands at once, and the next Tick
    /// makes the card visible through s_fading.
    /// </summary>
    private void FadeIn()
    {
        _window = FreeCard();
        var card = s_cards[_window]!;
        card.Alpha = 0;
        card.Content = CardStage(this, CaptureAnimation.FlyBack, reduced: true);
        s_fading = this;
        Land(Now, cardShown: false);
        _stage = Stages.Holding;
    }

    /// <summary>
    /// Ends the card in every other window so at most one card is visible, then restarts the fade
    /// clock from the moment this card appears.
    /// </summary>
    private void ShowCard(double now)
    {
        if (_window < 0 || s_cards[_window] is not { } card)
        {
            return;
        }
        for (var i = 0; i < s_cards.Length; i++)
        {
            if (i != _window && s_carded[i] is { } sibling)
            {
                EndCard(i);
                sibling._stage = Stages.Over;
            }
        }
        card.Alpha = 255;
        s_carded[_window] = this;
        _landedAt = now;
    }

    /// <summary>
    /// Runs once per flight. With cardShown true, it keeps the _landedAt that ShowCard just set.
    /// </summary>
    private void Land(double now, bool cardShown = false)
    {
        if (HasLanded)
        {
            return;
        }
        HasLanded = true;
        LandedAt = Stopwatch.GetTimestamp();
        if (!cardShown)
        {
            _landedAt = now;
        }
        Volatile.Write(ref _progress, 1);
        Landed?.Invoke();
    }

    /// <summary>
    /// Leaves the overlay not clear until the next Tick without a flying flight.
    /// </summary>
    private void OverlayGone()
    {
        OverlayGoneAt = Stopwatch.GetTimestamp();
        s_overlayClear = false;
        if (s_overlay is { } overlay)
        {
            overlay.Alpha = 0;
            overlay.Content = null;
        }
        _motion = null;
    }

    /// <summary>
    /// Hides and empties one window and marks the flight shown there as Over.
    /// </summary>
    private static void EndCard(int index)
    {
        if (s_cards[index] is { } card)
        {
            card.Alpha = 0;
            card.Content = null;
        }
        if (s_carded[index] is { } flight)
        {
            flight._stage = Stages.Over;
            s_carded[index] = null;
        }
    }

    /// <summary>
    /// Subscribes at most once. Under TestClock no subscription is made.
    /// </summary>
    private static void StartTicking()
    {
        if (s_ticking is not null || TestClock is not null)
        {
            return;
        }
        s_ticking = (_, _) => Tick();
        System.Windows.Media.CompositionTarget.Rendering += s_ticking;
    }

    private static void StopTicking()
    {
        if (s_ticking is not null)
        {
            System.Windows.Media.CompositionTarget.Rendering -= s_ticking;
        }
        s_ticking = null;
    }

    /// <summary>
    /// One frame. The pending reduced card is shown first, then the flight advances or the next one
    /// starts, then every shown card fades. A card shown during this frame is also ticked in the
    /// same frame, with a time of 0.
    /// </summary>
    internal static void Tick()
    {
        var now = Now;
        if (s_fading is { } fade)
        {
            s_fading = null;
            fade.ShowCard(now);
        }
        if (s_flying is { } flying)
        {
            flying.TickFlight(now);
        }
        else
        {
            // A frame with nothing flying marks the overlay clear, which lets a waiting flight
            // start.
            s_overlayClear = true;
            if (s_waiting.Count > 0)
            {
                StartNext();
            }
        }
        for (var i = 0; i < s_cards.Length; i++)
        {
            if (s_carded[i] is { } cardAt)
            {
                cardAt.TickCard(i, now);
            }
        }
        // Unsubscribes once nothing is flying, pending, waiting or shown. Play subscribes again.
        if (s_flying is null && s_fading is null && s_waiting.Count == 0 && s_carded.All(c => c is null))
        {
            StopTicking();
        }
    }

    private void TickFlight(double now)
    {
        if (_motion is null || s_overlay is not { } overlay)
        {
            return;
        }
        var watch = Stopwatch.GetTimestamp();
        switch (_stage)
        {
            // The overlay becomes visible and the clock starts on the same frame, so the first
            // visible frame shows progress 0.
            case Stages.Starting:
                overlay.Alpha = 255;
                StartedAt = Stopwatch.GetTimestamp();
                _clockStart = now;
                _stage = Stages.Flying;
                break;
            case Stages.Flying:
                var runs = _motion.Duration;
                var elapsed = now - _clockStart;
                // Example: a 0.5 s duration and 0.2 s elapsed give progress 0.4. Late frames are
                // capped at 1.
                var progress = Math.Min(1, elapsed / runs);
                _motion.Show(progress);
                Volatile.Write(ref _progress, progress);
                // On arrival the card appears and the flight lands in the same frame, while the
                // overlay still shows the final picture.
                if (elapsed >= runs)
                {
                    ShowCard(now);
                    Land(now, cardShown: true);
                    _stage = Stages.Landed;
                }
                break;
            // The frame after landing empties the overlay and frees it for the next flight. The
            // card is then left to TickCard.
            case Stages.Landed:
                OverlayGone();
                s_flying = null;
                if (_stage == Stages.Landed)
                {
                    _stage = Stages.Holding;
                }
                break;
        }
        Frames++;
        var elapsedT = Stopwatch.GetElapsedTime(watch);
        FrameTime += elapsedT;
        if (elapsedT > LongestFrame)
        {
            LongestFrame = elapsedT;
        }
    }

    /// <summary>
    /// Fades the card shown in window index, timing from _landedAt. The window's content is checked
    /// first, so a window that was emptied is skipped.
    /// </summary>
    private void TickCard(int index, double now)
    {
        if (s_cards[index]?.Content is not MotionStage card)
        {
            return;
        }
        var since = now - _landedAt;
        // Reduced cards fade the picture in over 0.25 s. Example: 0.1 s after showing gives
        // Show(0.4). Full cards skip Show, since the length is 0.
        var reduceLength = Reduced ? 0.25 : 0;
        if (Reduced)
        {
            card.Show(Math.Min(1, since / reduceLength));
        }
        card.Opacity = StepFlightLayout.Opacity(since, reduceLength);
        // The card window is emptied and the flight ends once the layout reports the card time is
        // over.
        if (StepFlightLayout.IsOver(since, reduceLength))
        {
            EndCard(index);
            _stage = Stages.Over;
        }
    }

    /// <summary>The card windows' rectangle in physical pixels, large enough for either card shape plus its margin.</summary>
    internal static System.Windows.Int32Rect Slot(System.Windows.Int32Rect display, System.Windows.Int32Rect? controls, double scale)
    {
        MotionRect Dips(System.Windows.Int32Rect r) => new((r.X - display.X) / scale, (r.Y - display.Y) / scale, r.Width / scale, r.Height / scale);
        var screen = new MotionRect(0, 0, display.Width / scale, display.Height / scale);
        var controlRect = controls is { } c ? Dips(c).Inflate(-12) : (MotionRect?)null;
        var card = StepFlightLayout.Card(screen, new MotionRect(0, 0, 200, 50), controlRect);
        var captureCard = StepFlightLayout.Card(screen, new MotionRect(0, 0, 100, 200), controlRect);
        var box = MotionRect.FromEdges(Math.Min(card.Left, captureCard.Left), Math.Min(card.Top, captureCard.Top),
            Math.Max(card.Right, captureCard.Right), Math.Max(card.Bottom, captureCard.Bottom)).Inflate(CardMargin);
        return new System.Windows.Int32Rect(display.X + (int)Math.Floor(box.X * scale), display.Y + (int)Math.Floor(box.Y * scale),
            (int)Math.Ceiling(box.Width * scale), (int)Math.Ceiling(box.Height * scale));
    }

    /// <summary>Makes a frozen picture of BGRA <paramref name="pixels" />, scaled down to <see cref="PictureSide" /> at most.</summary>
    public static System.Windows.Media.Imaging.BitmapSource Picture(byte[] pixels, int width, int height)
    {
        // Example: 3200×1800 gives gain 0.5 and a 1600×900 picture. Pictures no larger than
        // PictureSide keep gain 1 and are not resized.
        var gain = Math.Min(1, (double)PictureSide / Math.Max(width, height));
        var sideX = Math.Max(1, (int)Math.Round(width * gain));
        var sideY = Math.Max(1, (int)Math.Round(height * gain));
        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque);
        // Pinned so Skia can read the managed array by address. The handle is freed in finally
        // after Create has read the pixels.
        var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            using var allocated = new SKBitmap();
            // The row stride is width × 4 for BGRA.
            allocated.InstallPixels(info, handle.AddrOfPinnedObject(), width * 4);
            using var resized = gain < 1
                ? allocated.Resize(new SKImageInfo(sideX, sideY, SKColorType.Bgra8888, SKAlphaType.Opaque),
                    new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear))
                : null;
            var scaled = resized ?? allocated;
            var image = System.Windows.Media.Imaging.BitmapSource.Create(scaled.Width, scaled.Height, 96, 96,
                System.Windows.Media.PixelFormats.Bgr32, null, scaled.GetPixels(), scaled.RowBytes * scaled.Height, scaled.RowBytes);
            // Freezing makes the bitmap read-only and usable from any thread.
            image.Freeze();
            return image;
        }
        finally
        {
            handle.Free();
        }
    }

    /// <summary>
    /// A flight moves Waiting, Starting, Flying, Landed, Holding, Over. Reduced flights go from
    /// Waiting straight to Holding, and FinishAll or a newer card can end any flight early.
    /// </summary>
    private enum Stages
    {
        Waiting,
        Starting,
        Flying,
        Landed,
        Holding,
        Over
    }
}

/// <summary>A transparent, topmost, click-through window that shows a flight or a card.</summary>
internal sealed class FlightOverlay : System.Windows.Window
{
    /// <summary>
    /// Filter answers hit tests with HTTRANSPARENT so clicks pass to the windows below.
    /// </summary>
    private const int WM_NCHITTEST = 0x0084;
    private const int HTTRANSPARENT = -1;

    private const int WM_STYLECHANGING = 0x007C;

    private nint _handle;

    /// <summary>
    /// Kept so Setup can apply an alpha set before the window handle existed.
    /// </summary>
    private byte _alpha;

    private const int GWL_EXSTYLE = -20;

    /// <summary>
    /// Extended styles OR-ed in by Setup: no activation, no taskbar or Alt+Tab entry, layered for
    /// whole-window alpha, and transparent to input.
    /// </summary>
    private const long WS_EX_NOACTIVATE = 0x08000000;
    private const long WS_EX_TRANSPARENT = 0x00000020;
    private const long WS_EX_LAYERED = 0x00080000;

    private const long WS_EX_TOOLWINDOW = 0x00000080;
    private const uint LWA_ALPHA = 0x00000002;

    private const uint SWP_NOACTIVATE = 0x0010;
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOSIZE = 0x0001;

    /// <summary>
    /// DWM attributes applied by PlainFrame, only on Windows builds 22000 and later.
    /// </summary>
    private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    private const int DWMWA_BORDER_COLOR = 34;
    private const int DWMWA_SYSTEMBACKDROP_TYPE = 38;
    private const int DWMWCP_DONOTROUND = 1;
    private const int DWMSBT_NONE = 1;
    private const int DWMWA_COLOR_NONE = -2;

    public bool IsCard { get; }

    public bool IsOpen { get; private set; }

    public System.Windows.Int32Rect Place { get; private set; }

    public FlightOverlay(bool card)
    {
        IsCard = card;
        Title = "";
        WindowStyle = System.Windows.WindowStyle.None;
        ResizeMode = System.Windows.ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        Focusable = false;
        IsHitTestVisible = false;
        Background = System.Windows.Media.Brushes.Transparent;
        WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
        // The window starts 1×1 far off-screen. Open moves and sizes it.
        Left = -32000;
        Top = -32000;
        Width = 1;
        Height = 1;
        // Native styling needs the handle, so it runs when the source is initialized.
        SourceInitialized += (_, _) => Setup();
        Closed += (_, _) => IsOpen = false;
    }

    /// <summary>
    /// Whole-window opacity from 0 to 255. It is applied through layered-window attributes once a
    /// handle exists.
    /// </summary>
    public byte Alpha
    {
        get => _alpha;
        set
        {
            _alpha = value;
            if (_handle != 0)
            {
                SetLayeredWindowAttributes(_handle, 0, value, LWA_ALPHA);
            }
        }
    }

    public double Scale => System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleX;

    /// <summary>
    /// EnsureHandle creates the window and raises SourceInitialized, so Setup has run before the
    /// window is positioned and shown.
    /// </summary>
    public void Open(System.Windows.Int32Rect rect)
    {
        _handle = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
        Alpha = 0;
        for (var i = 0; i < 2; i++)
        {
            SetWindowPos(_handle, HWND_TOPMOST, rect.X, rect.Y, rect.Width, rect.Height, SWP_NOACTIVATE);
        }
        Place = rect;
        if (!IsVisible)
        {
            Show();
        }
        IsOpen = true;
    }

    public void ToTop()
    {
        if (_handle != 0)
        {
            SetWindowPos(_handle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
        }
    }

    /// <summary>
    /// Gives the window a transparent composition background, extends the DWM frame over the entire
    /// client area (margins of -1), and removes the frame styling on newer builds. It then
    /// optionally excludes the window from capture and adds the extended styles.
    /// </summary>
    private void Setup()
    {
        _handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        var source = System.Windows.Interop.HwndSource.FromHwnd(_handle);
        if (source is not null)
        {
            if (source.CompositionTarget is { } target)
            {
                target.BackgroundColor = System.Windows.Media.Colors.Transparent;
            }
            source.AddHook(Filter);
        }
        var margins = new MARGINS { Left = -1, Right = -1, Top = -1, Bottom = -1 };
        DwmExtendFrameIntoClientArea(_handle, ref margins);
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000))
        {
            PlainFrame(_handle);
        }
        if (!(IsCard ? StepFlight.CardShownInCaptures : StepFlight.FlightShownInCaptures))
        {
            Native.ExcludeFromCapture(_handle, IsCard ? "The step card" : "The step's flight");
        }
        var exStyle = GetWindowLongPtr(_handle, GWL_EXSTYLE) | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_LAYERED | WS_EX_TRANSPARENT;
        SetWindowLongPtr(_handle, GWL_EXSTYLE, (nint)exStyle);
        // Reapplies any alpha set before the handle existed.
        SetLayeredWindowAttributes(_handle, 0, _alpha, LWA_ALPHA);
    }

    /// <summary>Lets clicks through and keeps the window layered and transparent when its style is changed.</summary>
    private static nint Filter(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == WM_NCHITTEST)
        {
            handled = true;
            return HTTRANSPARENT;
        }
        if (message == WM_STYLECHANGING && wParam == GWL_EXSTYLE)
        {
            var newStyle = Marshal.ReadInt32(lParam, 4);
            Marshal.WriteInt32(lParam, 4, newStyle | (int)(WS_EX_LAYERED | WS_EX_TRANSPARENT));
            handled = true;
        }
        return 0;
    }

    [SupportedOSPlatform("windows10.0.22000.0")]
    private static void PlainFrame(nint handle)
    {
        int plain = DWMWCP_DONOTROUND;
        int none = DWMWA_COLOR_NONE;
        int backdrop = DWMSBT_NONE;
        DwmSetWindowAttribute(handle, DWMWA_WINDOW_CORNER_PREFERENCE, ref plain, sizeof(int));
        DwmSetWindowAttribute(handle, DWMWA_BORDER_COLOR, ref none, sizeof(int));
        DwmSetWindowAttribute(handle, DWMWA_SYSTEMBACKDROP_TYPE, ref backdrop, sizeof(int));
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern long GetWindowLongPtr(nint window, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint window, int index, nint value);

    [DllImport("user32.dll")]
    private static extern bool SetLayeredWindowAttributes(nint window, uint key, byte alpha, uint flags);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);

    /// <summary>
    /// Passed as the insert-after window, it places the window in the topmost band.
    /// </summary>
    private static readonly nint HWND_TOPMOST = new(-1);

    [DllImport("dwmapi.dll")]
    private static extern int DwmExtendFrameIntoClientArea(nint window, ref MARGINS margins);

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    /// <summary>
    /// Field order matches the Win32 MARGINS structure.
    /// </summary>
    private struct MARGINS
    {
        public int Left, Right, Top, Bottom;
    }
}
