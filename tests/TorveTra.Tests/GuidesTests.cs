using System.Text;
using System.Text.RegularExpressions;
using SkiaSharp;
using TorveTra.Guides;
using TorveTra.Media.Playback;
using TorveTra.Media.Rendering;
using TorveTra.Media.Video;
using TorveTra.Model;
using TorveTra.Projects;

namespace TorveTra.Tests;

public class GuidesTests
{
    [Fact]
    public void RecordedGuideIsEditedAndExportedToPdfHtmlAndMarkdown()
    {
        string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), folder = Path.Combine(root, "g");
        SynchronizationContext.SetSynchronizationContext(null);
        try
        {
            // A guide made now and left untitled is named for the day it was made.
            Assert.StartsWith($"Guide {DateTime.Now:yyyy-MM-dd}", new Guide().DisplayTitle);
            var recorded = new Guide { Title = "Demo" };
            byte[] frame = new byte[80 * 4 * 60];
            Array.Fill(frame, (byte)200);
            GuideCapture.AddStep(folder, recorded, frame, 80, 60, 80 * 4, new GuidePoint(0.5, 0.5), 2, StepOrigin.Clicked);

            var model = GuideEditorModel.Open(folder);
            GuideStep first = Assert.Single(model.Guide.Steps);
            Assert.Equal(AnnotationKind.Click, Assert.Single(first.Annotations).Kind);
            using (var picture = new SKBitmap(40, 90)) model.AddStep(picture, StepOrigin.Imported);
            Guid second = model.SelectedStepId!.Value;
            model.MoveStep(second, -1);
            Assert.Equal([second, first.Id], model.Guide.Steps.Select(s => s.Id));
            model.AddAnnotation(new GuideAnnotation { Kind = AnnotationKind.Redaction, Rect = new(0, 0, 0.5, 0.5) }, first.Id);
            model.SetCrop(new GuideRect(0.25, 0, 0.5, 1), first.Id);
            model.SetCrop(new GuideRect(0.1, 0.1, 0.5, 0.5), second);
            model.SetCrop(GuideRect.Whole, second);
            Assert.Null(model.Guide.Steps[0].Crop);
            model.UpdateStep(Guid.NewGuid(), s => s.Text = "nowhere");
            model.Undo();
            Assert.Equal(new GuideRect(0.1, 0.1, 0.5, 0.5), model.Guide.Steps[0].Crop);
            model.Close();
            Assert.Equal(GuideJson.Write(model.Guide), GuideJson.Write(GuideStore.Load(folder)));
            Assert.True(File.Exists(GuideStore.ThumbnailPath(folder)));

            Guide guide = model.Guide;
            string staging = Path.Combine(root, "staging");
            GuideExporter.Export(guide, folder, GuideExportFormat.Pdf, Path.Combine(root, "out.pdf"), staging);
            string pdf = Encoding.Latin1.GetString(File.ReadAllBytes(Path.Combine(root, "out.pdf")));
            Assert.StartsWith("%PDF", pdf);
            int pages = Regex.Matches(pdf, @"/Type /Page\b(?!s)").Count;
            Assert.True(pages >= 1);
            Assert.Contains($"/Count {pages}", pdf);

            GuideExporter.Export(guide, folder, GuideExportFormat.Html, Path.Combine(root, "out.html"), staging);
            Assert.Equal(2, Regex.Matches(File.ReadAllText(Path.Combine(root, "out.html")), "src=\"data:image/png;base64,").Count);

            string markdown = Path.Combine(root, "Demo");
            GuideExporter.Export(guide, folder, GuideExportFormat.Markdown, markdown, staging);
            Assert.Equal(["Demo.md", "step-01.png", "step-02.png"],
                Directory.EnumerateFiles(markdown, "*", SearchOption.AllDirectories).Select(Path.GetFileName).Order());
            Assert.Contains("](images/step-02.png)", File.ReadAllText(Path.Combine(markdown, "Demo.md")));
            Assert.Throws<IOException>(() => GuideExporter.Export(guide, folder, GuideExportFormat.Markdown, markdown, staging));

            File.Delete(GuideStore.ImagePath(guide.Steps[1].Image!, folder));
            var refused = Assert.Throws<GuideException>(() => GuideExporter.Export(guide, folder, GuideExportFormat.Html, Path.Combine(root, "again.html"), staging));
            Assert.Contains("2", refused.Message);
            Assert.False(File.Exists(Path.Combine(root, "again.html")));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void StepsMoveDuplicateAndUnusedPicturesGo()
    {
        List<GuideStep> steps = [.. Enumerable.Range(0, 5).Select(i => new GuideStep { Text = i.ToString() })];
        string Order(List<GuideStep> list) => string.Concat(list.Select(s => s.Text));
        Assert.Equal("02134", Order(GuideSteps.Moving(steps, [2, 0], 1)));
        Assert.Equal("12304", Order(GuideSteps.Moving(steps, [0], 4)));
        Assert.Equal("01234", Order(GuideSteps.Moving(steps, steps[4].Id, 3)));
        Assert.Equal("10234", Order(GuideSteps.Moving(steps, steps[1].Id, -5)));

        Guid copy = GuideSteps.Duplicating(steps, steps[1].Id)!.Value;
        Assert.Equal((copy, "1"), (steps[2].Id, steps[2].Text));
        Assert.NotEqual(steps[1].Id, copy);

        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(GuideStore.ImagesFolder(folder));
            Directory.CreateDirectory(GuideStore.AssetsFolder(folder));
            foreach (string name in new[] { "kept.png", "gone.png" }) File.WriteAllText(GuideStore.ImagePath(name, folder), "");
            File.WriteAllText(Path.Combine(GuideStore.AssetsFolder(folder), "logo-old.png"), "");
            var guide = new Guide { Steps = [new GuideStep { Image = "kept.png" }] };
            GuideStore.RemoveUnusedImages(guide, folder);
            Assert.Equal(["kept.png"], Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Select(Path.GetFileName));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void StepMomentsOutsideTheKeptEditHaveNone()
    {
        var edits = new EditList { TrimStart = 1 };
        edits.Remove(4, 6, 10);
        Assert.IsType<GuideVideoLink.InVideo>(GuideVideoLink.Link(3, edits, 10, 2));
        Assert.IsType<GuideVideoLink.NoMoment>(GuideVideoLink.Link(5, edits, 10, 2));
        Assert.IsType<GuideVideoLink.NoMoment>(GuideVideoLink.Link(0.5, edits, 10, 2));
        Assert.IsType<GuideVideoLink.NoMoment>(GuideVideoLink.Link(null, null, 10, 0));
        Assert.IsType<GuideVideoLink.InVideo>(GuideVideoLink.Link(7, null, 10, 0));
    }

    [Fact]
    public void AGuideMakesAVideoWhoseStepsAreTitledCaptionedClickedAndChaptered()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        var guide = new Guide { Title = "Demo", Introduction = "How to save.", Steps = [new GuideStep { Title = "Open" }] };
        // Where no video can be encoded, nothing is left of the project begun.
        try
        {
            Assert.Throws<MediaFoundationMissingException>(() => GuideVideoMaker.MakeProject(guide, root, new ProjectStyle(), root));
            Assert.Empty(Directory.GetFileSystemEntries(root));
        }
        finally { Directory.Delete(root, true); }

        using var white = new SKBitmap(640, 400);
        white.Erase(SKColors.White);
        using var canvas = GuideVideoMaker.Frame(white, 640, 400).Canvas;
        List<GuideVideoMaker.Step> steps = [new(canvas, "Open", "Click the menu.", new GuidePoint(0.25, 0.5), 0, 4), new(canvas, "Save", "", null, 4, 4)];
        var style = GuideVideoMaker.Style(steps, guide, new ProjectStyle { BackgroundKind = BackgroundKind.SolidColor, Color = Rgba.White });
        var log = GuideVideoMaker.PointerLog(steps, 8);
        var plan = RenderPlan.Make(new Project { Name = "Demo", Duration = 8, PixelWidth = 640, PixelHeight = 400, Scale = 1 }, log, style, purpose: RenderPurpose.Export);
        Assert.Equal(("Demo", "How to save."), (plan.Intro!.Title, plan.Intro.Subtitle));
        Assert.Equal([0, plan.Edits.OutputTime(4)], Chapters.OutputChapters(style.Chapters, plan.Edits).Select(c => c.Time));
        Assert.Equal(new Click(GuideVideoMaker.ClickTime, 0.25, 0.5, MouseButton.Left), Assert.Single(log.Clicks));

        // Over the step's white picture its title stands in a panel at the top and its words at the foot.
        using var frame = new SKBitmap(640, 400);
        using (var renderer = new FrameRenderer())
        using (var image = SKImage.FromBitmap(canvas))
            new StudioComposer(plan, renderer).Render(frame, plan.Edits.OutputTime(1), new Frames(image), true);
        bool Dark(int top, int bottom) => Enumerable.Range(top, bottom - top).Any(y => frame.GetPixel(320, y) is var p && p.Red + p.Green + p.Blue < 450);
        Assert.True(Dark(0, 80) && Dark(300, 400));
    }
}
