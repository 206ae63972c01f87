using TorveTra.Media.Video;

namespace TorveTra.Model;

/// <summary>
/// Everything the editor changes about a project, and all the renderers read of it: the cuts and
/// what is laid over the recording, its framing and background, the camera, cards, sound and
/// export. Times are source seconds; places are fractions of the frame. Saved through
/// <see cref="ProjectJson"/>.
/// </summary>
public sealed class ProjectStyle
{
    // What the editor has made of this recording.
    public EditList Edits { get; set; } = new();
    /// <summary>The zooms as edited; null while the clicks make them.</summary>
    public List<ZoomEdit>? Zooms { get; set; }
    public List<BlurRegion> Blurs { get; set; } = [];
    public List<TextOverlay> Texts { get; set; } = [];
    public List<CaptionCue> Captions { get; set; } = [];
    public List<Chapter> Chapters { get; set; } = [];
    public List<Callout> Callouts { get; set; } = [];
    public List<CameraMoment> CameraMoments { get; set; } = [];
    public List<FrameKeyframe> FrameKeyframes { get; set; } = [];

    // Zooms.
    public bool AutoZoom { get; set; } = true;
    /// <summary>The scale a zoom goes to.</summary>
    public double ZoomDepth { get; set; } = 2;
    public ZoomEffect ZoomEffect { get; set; }
    /// <summary>How strongly the zoom effect turns the picture, 0 to 1.</summary>
    public double EffectStrength { get; set; } = 0.5;
    public ZoomSettings ZoomSettings => new() { Depth = ZoomDepth };
    /// <summary>The room around the screen, as a fraction of the frame.</summary>
    public double Padding { get; set; } = 0.06;
    /// <summary>Whether a reframed frame follows the pointer between its keyframes.</summary>
    public bool FrameFollows { get; set; } = true;

    // The pointer and the keys.
    /// <summary>How much the pointer's path is smoothed, 0 (as recorded) to 1.</summary>
    public double CursorSmoothing { get; set; } = 0.5;
    public bool ShowCursor { get; set; } = true;
    public bool CursorHidesWhenStill { get; set; }
    public bool CursorHalo { get; set; }
    public Rgba CursorHaloColor { get; set; } = new(1, 0.82, 0.1, 0.45);
    public bool ShowShortcuts { get; set; } = true;

    // The camera.
    public bool ShowCamera { get; set; } = true;
    /// <summary>Whether the camera moves out of the way of the pointer and the zooms.</summary>
    public bool CameraAutoMove { get; set; } = true;
    /// <summary>The camera's size, as a fraction of the frame's short side.</summary>
    public double CameraSize { get; set; } = 0.25;
    public CameraShape CameraShape { get; set; }
    public bool CameraMirror { get; set; }
    /// <summary>The corner the camera sits in.</summary>
    public TextHorizontal CameraHorizontal { get; set; } = TextHorizontal.Right;
    public TextVertical CameraVertical { get; set; } = TextVertical.Bottom;

    // Cards, cuts and the logo.
    public TitleCard Intro { get; set; } = new();
    public TitleCard Outro { get; set; } = new();
    public CutTransition Transition { get; set; }
    public ProjectLogo? Logo { get; set; }

    // The background.
    public BackgroundKind BackgroundKind { get; set; }
    public Rgba Color { get; set; } = new(0.11, 0.12, 0.14);
    /// <summary>The id of the <see cref="BackgroundGradient"/> preset.</summary>
    public int Gradient { get; set; }
    /// <summary>The picture's file in the project folder.</summary>
    public string? Wallpaper { get; set; }
    /// <summary>How much the picture is blurred, 0 to 1.</summary>
    public double WallpaperBlur { get; set; }
    public bool AnimateBackground { get; set; }

    // Text and captions.
    /// <summary>The font every text is set in; null for the standard one.</summary>
    public string? FontFamily { get; set; }
    public bool ShowCaptions { get; set; }
    public CaptionStyle CaptionStyle { get; set; }
    public double CaptionSize { get; set; } = 1;
    public Rgba CaptionHighlight { get; set; } = new(1, 0.82, 0.1);

    // Sound.
    public BackgroundMusic? Music { get; set; }
    public double SystemVolume { get; set; } = 1;
    public double MicrophoneVolume { get; set; } = 1;
    public bool EnhanceVoice { get; set; }
    public bool ReduceNoise { get; set; }
    public bool ClickSounds { get; set; } = true;
    public bool TypingSounds { get; set; } = true;
    /// <summary>The volume of the click and typing sounds, 0 to 1.</summary>
    public double SoundVolume { get; set; } = 0.5;

    // Export.
    public ExportDestination Destination { get; set; }
    /// <summary>The shapes exported besides, or instead of, the own one; null for the own one alone.</summary>
    public List<FrameShape>? Versions { get; set; }

    public OutputFormat ResolvedOutput => OutputChoices.Output(Destination);
    public int ResolvedFrameRate => OutputChoices.FrameRate(Destination);
    /// <summary>H.264, which every destination plays.</summary>
    public VideoCodec ResolvedCodec => VideoCodec.H264;
    /// <summary>The shape the destination takes.</summary>
    public FrameShape OwnShape => ResolvedOutput.Shape;
    public IReadOnlyList<FrameShape> ResolvedVersions => Versions is { Count: > 0 } versions ? versions : [OwnShape];
    public bool HasReframedVersion => ResolvedVersions.Any(FrameShapes.IsReframed);

    /// <summary>The frame in pixels in a shape, or in the own shape, at the destination's size.</summary>
    public SizeD FrameSize(FrameShape? shape) => OutputChoices.Size(ResolvedOutput with { Shape = shape ?? OwnShape });

    /// <summary>A copy sharing nothing with this one.</summary>
    public ProjectStyle Clone() => ProjectJson.ReadStyle(ProjectJson.Write(this))!;

    /// <summary>Whether the two save the same.</summary>
    public bool SameAs(ProjectStyle other) => ProjectJson.Write(this) == ProjectJson.Write(other);
}
