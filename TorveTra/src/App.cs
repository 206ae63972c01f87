using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using SkiaSharp;
using TorveTra.Direct;
using TorveTra.Editor;
using TorveTra.Foundation;
using TorveTra.GuideEditor;
using TorveTra.Guides;
using TorveTra.Home;
using TorveTra.Media.Samples;
using TorveTra.Media.Video;
using TorveTra.Model;
using TorveTra.Projects;
using TorveTra.Recording;
using TorveTra.Resources;
using TorveTra.Sync;

namespace TorveTra;

/// <summary>
/// The program: its start, its theme and its end. It loads the settings, speaks the language and
/// shows the appearance they name, offers back a recording the last run left unfinished and shows
/// the home window. Started as <c>--offscreen &lt;folder&gt;</c> it is a check run instead: every
/// window opens off screen, a picture of each is saved into the folder, and the program quits.
/// </summary>
public sealed class App : Application
{
    /// <summary>Whether a session is recording, from its start until what it recorded is saved.</summary>
    public static bool IsCapturing { get; set; }

    /// <summary>Keeps the settings in step through a folder, for the settings' sync card; null without it.</summary>
    public static SettingsSyncEngine? SettingsSync { get; private set; }

    /// <summary>Ends the update checks when the app ends.</summary>
    private static readonly CancellationTokenSource s_stopping = new();

    /// <summary>What a check run made in the staging folder, removed as the app ends.</summary>
    private static readonly List<string> s_checkFolders = [];

    [STAThread]
    public static void Main() => new App().Run();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        string? snapshots = e.Args is ["--offscreen", var folder] ? folder : null;
        AppWindows.Offscreen = snapshots is not null;

        var preferences = Preferences.Shared;
        // Before any window reads a string. Unset, the app follows the language Windows is shown in.
        if (preferences.Language is { } language)
        {
            try { CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(language); }
            catch (CultureNotFoundException problem) { Log.Write(problem); }
        }
        AddTheme(Resources);
        // The app's own accent, the orange a brand colour starts at (BrandSettings.DefaultColor).
        var orange = Color.FromRgb(0xF2, 0x85, 0x22);
        SettingsPalette.AppAccent = (orange, orange, Colors.White, Colors.White);
        ApplyAppearance();
        WindowFit.UseForEveryWindow();
        GuidePictures.FallbackReader = ReadWithWindowsCodecs;
        BrandSettings.Register();
        SoundSettings.Register();
        CaptionSettingsPage.Register();

        // Settings kept in step through a folder: what another computer wrote takes effect here.
        var looks = LookLibrary.Shared;
        var synced = new SyncedPreferences(preferences, BrandKit.Shared, looks);
        var engine = new SettingsSyncEngine(new SyncState(preferences), synced);
        synced.Applied += changes => Dispatcher.BeginInvoke(() => SettingsSyncSection.TakeEffect(changes));
        SettingsSyncSection.Follow(preferences, BrandKit.Shared, looks, engine);
        SettingsSync = engine;
        if (snapshots is null) DirectApp.Start(s_stopping.Token);
        else
        {
            // A session hides the windows open as it starts, so the check run's starts before any
            // opens: a guide on the first display.
            SessionController.Shared.Start(CaptureTarget.ForDisplay(CaptureSources.Displays()[0]), SessionMode.Guide);
        }

        new HomeWindow().Show();
        if (snapshots is not null)
        {
            WelcomeWindow.ShowSingle();
            HelpWindow.ShowSingle();
            AboutWindow.ShowSingle(HomeWindow.Shown);
            SettingsPages.Show();
            ReviewWindow.ShowSingle();
            AboutWindow.ShowAcknowledgements(HomeWindow.Shown);
            ShowEditorsForCheck(snapshots);
            return;
        }
        SessionRecovery.Offer(HomeWindow.Shown);
        if (!preferences.WelcomeSeen)
        {
            WelcomeWindow.ShowSingle();
            preferences.WelcomeSeen = true;
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // However the app ends - quit, restart, update or Windows signing out - a recording under
        // way is finished and saved first.
        if (IsCapturing) SessionController.Shared.StopForQuit();
        // The windows are closed by now, so nothing holds what a check run made.
        foreach (string folder in s_checkFolders)
        {
            try { Directory.Delete(folder, true); }
            catch (IOException problem) { Log.Write(problem); }
        }
        s_stopping.Cancel();
        base.OnExit(e);
    }

    /// <summary>
    /// The rest of a check run: the sample project in the editor with each of the editor's dialogs,
    /// where videos work, and a new guide in the guide editor. Once the guide session shows its
    /// control bar and every window has drawn, a picture of each is saved, the session is stopped
    /// and the app quits.
    /// </summary>
    private async void ShowEditorsForCheck(string snapshots)
    {
        string staging = StorageLocations.StagingFolder;
        if (MediaFoundationRuntime.IsAvailable)
        {
            // Made as the welcome makes it, but left in staging rather than placed among the projects.
            string made = await Task.Run(() => SampleProject.Create(staging));
            s_checkFolders.Add(made);
            EditorWindow.Open(made);
            EditorModel model = AppWindows.OfType<EditorWindow>().First().Model;
            new NameDialog(Strings.Inspector_SaveLookTitle, Strings.Inspector_SaveLookNote, Strings.Inspector_LookName,
                Strings.Inspector_SaveLookAction).ShowForCheck();
            new CaptionEditorDialog(model).ShowForCheck();
            new HideAreaDialog(model, model.NewBlur(), isNew: true, addKeyframe: false).ShowForCheck();
            if (model.ZoomItems.FirstOrDefault() is { } zoom) new ZoomAreaDialog(model, zoom).ShowForCheck();
            var callout = Callout.New(CalloutKind.Rectangle, model.SourceTime, model.Project.Duration, model.NextCalloutNumber());
            new CalloutDialog(model, callout, isNew: true).ShowForCheck();
        }
        else Log.Write("Videos don't work here: the check run leaves out the sample project, the editor and its dialogs.");

        string guide = ProjectStore.MakeStagingFolder(staging);
        s_checkFolders.Add(guide);
        GuideStore.Save(new Guide(), guide);
        GuideEditorWindow.Open(guide);

        while (SessionController.Shared is { IsRunning: true, IsRecording: false }) await Task.Delay(100);
        // Once every window has laid out and drawn.
        await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
        Snapshots.Save(snapshots);
        // Quitting stops the session and waits for it to finish (OnExit), so its staging goes too.
        Shutdown();
    }

    /// <summary>
    /// A picture Skia has no codec for (TIFF, HEIC, ...), read through the Windows imaging codecs;
    /// null where they don't know it either.
    /// </summary>
    private static SKBitmap? ReadWithWindowsCodecs(string path)
    {
        BitmapSource pixels;
        try
        {
            var frame = BitmapFrame.Create(new Uri(path), BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
            pixels = new FormatConvertedBitmap(frame, PixelFormats.Pbgra32, null, 0);
        }
        catch (FileFormatException) { return null; }
        var bitmap = new SKBitmap(new SKImageInfo(pixels.PixelWidth, pixels.PixelHeight, SKColorType.Bgra8888, SKAlphaType.Premul));
        pixels.CopyPixels(Int32Rect.Empty, bitmap.GetPixels(), bitmap.ByteCount, bitmap.RowBytes);
        return bitmap;
    }

    /// <summary>Starts the app again, so a language chosen in the settings takes effect, and ends this one.</summary>
    public static void Restart()
    {
        using (Process.Start(Environment.ProcessPath!)) { }
        AppQuit.Quit();
    }

    /// <summary>
    /// Gives the theme's brushes the colours of the appearance set - light, dark, or as Windows
    /// shows apps - so every window drawn with them follows at once.
    /// </summary>
    public static void ApplyAppearance()
    {
        bool dark = AppIcons.AppIsDark;
        ResourceDictionary resources = Current.Resources;
        SettingsPalette.Apply(resources, dark);
        // Theme keys the palette has no colour of its own for.
        var critical = new SolidColorBrush(dark ? Color.FromRgb(0xFF, 0x99, 0xA4) : Color.FromRgb(0xC4, 0x2B, 0x1C));
        critical.Freeze();
        resources["SystemFillColorCriticalBrush"] = critical;
        resources["ControlStrongStrokeColorDefaultBrush"] = resources[SettingsPalette.Text2];
        resources["SolidBackgroundFillColorBaseBrush"] = resources[SettingsPalette.Background];
    }

    /// <summary>
    /// The styles the windows look up by key, in their plainest form, drawn with the brushes
    /// <see cref="ApplyAppearance"/> sets: every window's, the accent button, the button showing
    /// a symbol, and the toggle switch.
    /// </summary>
    private static void AddTheme(ResourceDictionary resources)
    {
        resources[typeof(Window)] = Styled(typeof(Window),
            (Control.BackgroundProperty, new DynamicResourceExtension(SettingsPalette.Background)),
            (Control.ForegroundProperty, new DynamicResourceExtension(SettingsPalette.Text)));
        resources["AccentButtonStyle"] = Styled(typeof(Button),
            (Control.BackgroundProperty, new DynamicResourceExtension(SettingsPalette.Accent)),
            (Control.BorderBrushProperty, new DynamicResourceExtension(SettingsPalette.Accent)),
            (Control.ForegroundProperty, new DynamicResourceExtension(SettingsPalette.OnAccent)));
        resources["GlyphButton"] = Styled(typeof(Button),
            (Control.FontFamilyProperty, new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets")),
            (Control.BackgroundProperty, Brushes.Transparent),
            (Control.BorderThicknessProperty, new Thickness(0)),
            (Control.ForegroundProperty, new DynamicResourceExtension(SettingsPalette.Text)));

        // The switch: a pill whose knob sits left while off and right, on the accent, while on.
        var track = new FrameworkElementFactory(typeof(Border), "Track");
        track.SetValue(FrameworkElement.WidthProperty, 40.0);
        track.SetValue(FrameworkElement.HeightProperty, 20.0);
        track.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        track.SetResourceReference(Border.BackgroundProperty, SettingsPalette.SwitchOff);
        var knob = new FrameworkElementFactory(typeof(Ellipse), "Knob");
        knob.SetValue(FrameworkElement.WidthProperty, 14.0);
        knob.SetValue(FrameworkElement.HeightProperty, 14.0);
        knob.SetValue(FrameworkElement.MarginProperty, new Thickness(3, 0, 3, 0));
        knob.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
        knob.SetResourceReference(Shape.FillProperty, SettingsPalette.Surface);
        track.AppendChild(knob);
        var template = new ControlTemplate(typeof(CheckBox)) { VisualTree = track };
        var on = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
        on.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension(SettingsPalette.Accent), "Track"));
        on.Setters.Add(new Setter(Shape.FillProperty, new DynamicResourceExtension(SettingsPalette.OnAccent), "Knob"));
        on.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right, "Knob"));
        template.Triggers.Add(on);
        resources["ToggleSwitch"] = Styled(typeof(CheckBox), (Control.TemplateProperty, template),
            (FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
    }

    private static Style Styled(Type type, params (DependencyProperty Property, object Value)[] setters)
    {
        var style = new Style(type);
        foreach (var (property, value) in setters) style.Setters.Add(new Setter(property, value));
        return style;
    }
}
