/*
 * Builds a settings page for choosing and managing caption speech models, and a text-link button
 * with a cup icon. The page redraws itself entirely through Build whenever the model choice, a
 * download's state or the stored files change. Each pass reads the chosen model from Preferences
 * and checks the models folder. Download state lives in static fields, so a download keeps running
 * across page instances, and its progress row reappears on any page built while it lasts. The link
 * button swaps in a chrome-less template, themes its icon and text by resource reference, and
 * reports itself to UI automation as a hyperlink.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TorveTra.Foundation;
using TorveTra.Media.Captions;
using TorveTra.Model;
using TorveTra.Resources;
using UIElement = System.Windows.UIElement;

namespace TorveTra.Home;

/// <summary>The Captions settings page: which speech model captions are made with, and the download and removal of
/// the models; registers itself as a settings page.</summary>
public sealed class CaptionSettingsPage : StackPanel
{
    private static readonly string Glyph = char.ConvertFromUtf32(0xE7F0);
    private static readonly string CheckMark = char.ConvertFromUtf32(0x2713);
    /// <summary>
    /// Guards Register so the page is added to SettingsPages.ExtraPages once per process.
    /// </summary>
    private static bool s_registered;
    /// <summary>
    /// Non-null exactly while a download runs. Build tests it to choose between the progress,
    /// download and remove rows, and DownloadAsync tests it to refuse a second download.
    /// </summary>
    private static CancellationTokenSource? s_download;
    /// <summary>
    /// Last reported download fraction, from 0 to 1, kept so a rebuilt page starts its bar where
    /// the download already is.
    /// </summary>
    private static double s_progress;
    private readonly Window _owner;

    /// <summary>Adds the page to Settings the first time it is called; later calls do nothing.</summary>
    public static void Register()
    {
        if (s_registered)
            return;
        s_registered = true;
        // The factory receives the owner window so that message dialogs raised by the page are
        // parented to it.
        SettingsPages.ExtraPages.Add(("Captions", Strings.Settings_Captions, Glyph, o => new CaptionSettingsPage(o)));
    }

    public CaptionSettingsPage(Window owner)
    {
        _owner = owner;
        Build();
    }

    private void Build()
    {
        // Everything is rebuilt from scratch on each call, so every handler that changes state
        // ends by calling Build again rather than patching controls.
        Children.Clear();
        IReadOnlyList<SpeechModel> models = SpeechModel.All;
        SpeechModel chosen = SpeechModel.Named(Preferences.Shared.CaptionModel);
        string folder = Preferences.ModelsFolder;

        Children.Add(SettingsPages.Secondary(Strings.Settings_CaptionsIntro));

        Children.Add(SettingsPages.HeadingText(Strings.Settings_CaptionModel));
        // The selected index is the position of the chosen model in SpeechModel.All; the callback
        // runs when the user picks another entry.
        ComboBox choice = SettingsPages.Choice([.. models.Select(m => ModelLabel(m, folder))], models.ToList().IndexOf(chosen),
            index =>
            {
                // The default model is stored as null rather than by name, and any other model is
                // stored by its Name. The page is then rebuilt so the rows below match the new
                // choice.
                Preferences.Shared.CaptionModel = models[index] == SpeechModel.Default ? null : models[index].Name;
                Build();
            }, 220);
        AutomationProperties.SetName(choice, Strings.Settings_CaptionModel);

        List<UIElement> rows = [SettingsPages.Row(Strings.Settings_CaptionModel, choice)];
        // The chosen model is shown in one of three exclusive states: a download in progress, not
        // on disk, or on disk.
        if (s_download != null)
        {
            ProgressBar bar = new() { Minimum = 0, Maximum = 1, Height = 6, Width = 200, Value = s_progress };
            // Cancel only signals the token; clean-up and the rebuild happen in the finally block
            // of DownloadAsync.
            rows.Add(SettingsPages.Row(string.Format(CultureInfo.CurrentCulture, Strings.Captions_Downloading, chosen.Name, chosen.Megabytes),
                SettingsPages.Buttons(bar, SettingsPages.Button(Strings.Common_Cancel, () => s_download?.Cancel()))));
        }
        else if (!SpeechModelStore.Has(folder, chosen))
            rows.Add(SettingsPages.Row(ModelLabel(chosen, folder),
                SettingsPages.Button(string.Format(CultureInfo.CurrentCulture, Strings.Settings_Download, chosen.Name), () => DownloadAsync(chosen))));
        else
            rows.Add(SettingsPages.Row(ModelLabel(chosen, folder), SettingsPages.Button(Strings.Settings_RemoveModel, () =>
            {
                try
                {
                    SpeechModelStore.Remove(folder, chosen);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A locked or denied file is reported to the user instead of escaping the
                    // handler. The page is rebuilt either way, so the check mark and buttons
                    // reflect what remains on disk.
                    MessageDialog.Show(_owner, ex.Message, icon: MessageBoxImage.Warning);
                }
                Build();
            })));
        rows.Add(SettingsPages.Row(StorageLocations.DisplayPath(folder), SettingsPages.Button(Strings.Settings_ShowModels, () =>
        {
            // Creating the folder first lets it be opened even before any model has been
            // downloaded; the call does nothing if the folder exists.
            Directory.CreateDirectory(folder);
            LinkOpener.OpenFolder(folder);
        })));

        Children.Add(SettingsPages.Card(rows.ToArray()));
        Children.Add(SettingsPages.FooterText(Strings.Settings_CaptionsFooter));
    }

    /// <summary>
    /// Example: a downloaded model gets its formatted name and size followed by a space and the
    /// check mark; a missing one gets the formatted text alone.
    /// </summary>
    private static string ModelLabel(SpeechModel model, string folder) =>
        string.Format(CultureInfo.CurrentCulture, Strings.Settings_ModelName, model.Name, model.Megabytes) + (SpeechModelStore.Has(folder, model) ? " " + CheckMark : "");

    private async Task DownloadAsync(SpeechModel model)
    {
        // Only one download runs at a time, shared across all page instances.
        if (s_download != null)
            return;
        s_download = new CancellationTokenSource();
        s_progress = 0;
        // Rebuilding after setting s_download swaps the download button for the progress row.
        Build();
        // Progress<T> captures the synchronization context current at construction, here the UI
        // thread. This callback can therefore update controls even though the download runs on a
        // pool thread.
        Progress<double> progress = new(p =>
        {
            s_progress = p;
            // Bars are found by walking the logical tree because Build may have replaced the bar
            // since the download began.
            foreach (ProgressBar bar in Descendants().OfType<ProgressBar>())
                bar.Value = p;
        });
        try
        {
            CancellationToken cancel = s_download.Token;
            // Passing the token to Task.Run as well means a cancel that arrives before the task
            // starts ends it without running the download.
            await Task.Run(() => SpeechModelStore.DownloadAsync(model, Preferences.ModelsFolder, progress: progress, cancel: cancel), cancel);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or HttpRequestException)
        {
            Log.Write(ex);
            MessageDialog.Show(_owner, ex.Message, icon: MessageBoxImage.Warning);
        }
        finally
        {
            // Runs after success, cancel or a reported error. It frees the token source, clears
            // the busy state and rebuilds to show the download or remove button.
            s_download.Dispose();
            s_download = null;
            Build();
        }
    }

    /// <summary>
    /// Depth-first walk of the logical tree from the page itself, yielding every node, including
    /// non-element content. Children are pushed in order, so they come out last first.
    /// </summary>
    private IEnumerable<object> Descendants()
    {
        Stack<object> stack = new([this]);
        while (stack.Count > 0)
        {
            object item = stack.Pop();
            yield return item;
            if (item is DependencyObject parent)
                foreach (object child in LogicalTreeHelper.GetChildren(parent))
                    stack.Push(child);
        }
    }
}

/// <summary>The "Buy me a coffee" link: a plain text link with a small cup mark that underlines on hover.</summary>
internal sealed class CoffeeLink : Button
{
    /// <summary>The page the link opens, for the current UI culture.</summary>
    public static string Address => CoffeePage.Address(CultureInfo.CurrentUICulture);

    /// <summary>
    /// Frozen so the shared static geometry can be used by Paths on any thread.
    /// </summary>
    private static readonly Geometry Mug = Freeze(Geometry.Parse("M4.5 8h11v6a5 5 0 0 1-5 5h-1a5 5 0 0 1-5-5z M15.5 9.5h1.3a2.4 2.4 0 0 1 0 4.8h-1.6 M10 15.6l-2.1-2a1.25 1.25 0 0 1 2.1-1.4 1.25 1.25 0 0 1 2.1 1.4z"));
    /// <summary>
    /// WPF templates belong to the thread that creates them, so each UI thread parses and caches
    /// its own copy.
    /// </summary>
    [ThreadStatic] private static ControlTemplate? s_template;
    private readonly TextBlock _text;
    /// <summary>
    /// Settable at initialization so the click action can be replaced; by default it opens the
    /// address.
    /// </summary>
    internal Action<string> Open { get; init; } = address => LinkOpener.Open(new Uri(address));

    private static Geometry Freeze(Geometry geometry)
    {
        geometry.Freeze();
        return geometry;
    }

    public CoffeeLink()
    {
        // A borderless template without the default button chrome, shared per thread.
        Template = s_template ??= (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
            "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" TargetType=\"Button\">" +
            "<Border Background=\"Transparent\" Padding=\"{TemplateBinding Padding}\"><ContentPresenter VerticalAlignment=\"Center\" /></Border></ControlTemplate>");
        Cursor = Cursors.Hand;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        HorizontalContentAlignment = HorizontalAlignment.Left;
        Padding = new Thickness(0, 2, 0, 2);

        System.Windows.Shapes.Path cup = new()
        {
            Data = Mug,
            StrokeThickness = 1.7,
            Stretch = Stretch.None,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
        };
        cup.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "AccentTextFillColorPrimaryBrush");
        // The path is drawn in 24-unit coordinates on a 24 by 24 canvas, which the Viewbox scales
        // down to 16 by 16.
        Viewbox icon = new() { Width = 16, Height = 16, Child = new Canvas { Width = 24, Height = 24, Children = { cup } }, Margin = new Thickness(0, 0, 8, 0) };

        _text = new TextBlock { Text = Strings.Settings_BuyCoffee, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        // Resource references, rather than fixed brushes, let the icon and text follow theme
        // changes.
        _text.SetResourceReference(TextBlock.ForegroundProperty, "AccentTextFillColorPrimaryBrush");
        DockPanel content = new();
        DockPanel.SetDock(icon, Dock.Left);
        content.Children.Add(icon);
        // The text is added last, so DockPanel's last-child fill gives it the remaining width and
        // trims it with an ellipsis when narrow.
        content.Children.Add(_text);
        Content = content;
        ToolTip = Address;
        AutomationProperties.SetName(this, Strings.Settings_BuyCoffee);
        MouseEnter += (_, _) => _text.TextDecorations = TextDecorations.Underline;
        MouseLeave += (_, _) => _text.TextDecorations = null;
        // Address is read again on each click, so it follows the UI culture current at that
        // moment.
        Click += (_, _) => Open(Address);
    }

    /// <summary>Reported to UI automation as a hyperlink.</summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new LinkPeer(this);

    private sealed class LinkPeer(Button owner) : ButtonAutomationPeer(owner)
    {
        /// <summary>
        /// Only the control type and class name change; invoking the control still works as it does
        /// for a button.
        /// </summary>
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Hyperlink;
        protected override string GetClassNameCore() => "Hyperlink";
    }
}
