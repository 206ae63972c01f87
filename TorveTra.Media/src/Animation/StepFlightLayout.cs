namespace TorveTra.Animation;

/// <summary>Where a step's card rests on the screen and how long it stays, in DIPs and seconds.</summary>
public static class StepFlightLayout
{
    /// <summary>The longest side of a card's picture.</summary>
    private const double PictureSide = 200;
    /// <summary>The card's white border around its picture.</summary>
    private const double Border = 6;
    /// <summary>The room a card keeps from the screen's edge and from the controls.</summary>
    private const double Margin = 24;
    /// <summary>How long a card stays whole once shown, and how long it then takes to fade out.</summary>
    private const double Hold = 1.5;
    private const double FadeOut = 0.3;

    /// <summary>The motion of a picture of <paramref name="pictureWidth"/> × <paramref name="pictureHeight"/> pixels taken from
    /// <paramref name="source"/> on <paramref name="screen"/>, to a card that keeps clear of <paramref name="clear"/>.</summary>
    public static MotionInput Input(MotionRect screen, MotionRect source, MotionRect? clear, int pictureWidth, int pictureHeight)
    {
        var card = Card(screen, new MotionRect(0, 0, pictureWidth, pictureHeight), clear);
        return new MotionInput(screen, source, card, card.Inflate(Border));
    }

    /// <summary>
    /// Where a picture of <paramref name="size"/>, scaled so its longer side fits the card, rests: in the
    /// screen's bottom right corner; where that would cover <paramref name="clear"/>, above it, or left of
    /// it when there is no room above.
    /// </summary>
    public static MotionRect Card(MotionRect screen, MotionRect size, MotionRect? clear)
    {
        var scale = PictureSide / Math.Max(size.Width, size.Height);
        double width = size.Width * scale, height = size.Height * scale, room = Border + Margin;
        var card = new MotionRect(screen.Right - room - width, screen.Bottom - room - height, width, height);
        if (clear is { } c && card.Left - room < c.Right && c.Left < card.Right + room && card.Top - room < c.Bottom && c.Top < card.Bottom + room)
        {
            card = c.Top - room - height >= screen.Top + room ? card with { Y = c.Top - room - height } : card with { X = c.Left - room - width };
        }
        return card;
    }

    /// <summary>A card's opacity <paramref name="since"/> seconds after it showed: whole through its fade-in
    /// (<paramref name="reduce"/> long, 0 for a card that flew) and the hold, then fading out.</summary>
    public static double Opacity(double since, double reduce) => Math.Clamp(1 - (since - reduce - Hold) / FadeOut, 0, 1);

    /// <summary>Whether the card has faded out.</summary>
    public static bool IsOver(double since, double reduce) => since >= reduce + Hold + FadeOut;

    /// <summary>The motion of the animation preview's <paramref name="scene"/> over its sample desktop.</summary>
    public static MotionInput PreviewInput(int scene)
    {
        var source = CaptureAnimationPreview.Source(scene);
        return Input(new MotionRect(0, 0, 800, 500), source, null, (int)source.Width, (int)source.Height);
    }
}
