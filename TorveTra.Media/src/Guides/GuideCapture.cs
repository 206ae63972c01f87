using TorveTra.Model;

namespace TorveTra.Guides;

/// <summary>Makes steps from captured pictures.</summary>
public static class GuideCapture
{
    /// <summary>A step for a picture already in the guide's images folder. A step with a click is
    /// given a click mark around it.</summary>
    public static GuideStep NewStep(string image, int width, int height, GuidePoint? click, double? videoTime, StepOrigin origin)
    {
        var step = new GuideStep { Image = image, PixelWidth = width, PixelHeight = height, Click = click, VideoTime = videoTime, Origin = origin };
        if (click is { } point)
        {
            // A ring 24 stroke units across, round whatever the picture's shape.
            double diameter = GuideRenderer.Unit(new SizeD(width, height)) * 24;
            double across = diameter / Math.Max(width, 1), down = diameter / Math.Max(height, 1);
            step.Annotations.Add(new GuideAnnotation
            {
                Kind = AnnotationKind.Click,
                Rect = new GuideRect(point.X - across / 2, point.Y - down / 2, across, down),
            });
        }
        return step;
    }

    /// <summary>Writes a captured frame as a step picture, adds its step to the guide and saves
    /// the guide. Called one at a time, off the UI thread, while a guide is recorded.</summary>
    public static void AddStep(string folder, Guide guide, byte[] bgra, int width, int height, int stride, GuidePoint? click, double? videoTime, StepOrigin origin)
    {
        string name = GuidePictures.AddImage(bgra, width, height, stride, folder);
        guide.Steps.Add(NewStep(name, width, height, click, videoTime, origin));
        GuideStore.Save(guide, folder);
    }
}
