using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using TorveTra.Foundation;
using TorveTra.Resources;

namespace TorveTra.Home;

/// <summary>The help: the topics of <see cref="HelpTopic.All"/> in a list that a search narrows, and the one chosen beside it.</summary>
public sealed class HelpWindow : Window
{
    /// <summary>The one open help window, or null. Cleared when it closes.</summary>
    private static HelpWindow? s_shown;

    private readonly TextBox _search = new() { Margin = new(0, 4, 0, 8) };
    private readonly ListBox _topics = new() { Background = Brushes.Transparent, BorderThickness = new(0) };
    private readonly ScrollViewer _page = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

    /// <summary>Opens the help, or brings the one already open to the front.</summary>
    public static void ShowSingle()
    {
        if (WindowClosing.WaitIfClosing(ref s_shown, ShowSingle)) return;
        if (s_shown is null)
        {
            s_shown = new HelpWindow();
            if (AppWindows.Offscreen) AppWindows.PlaceOffscreen(s_shown);
            s_shown.Closed += (_, _) => s_shown = null;
            AppWindows.Track(s_shown);
            s_shown.Show();
        }
        AppWindows.Activate(s_shown);
    }

    private HelpWindow()
    {
        SetResourceReference(StyleProperty, typeof(Window));
        Title = Strings.Help_Window;
        Width = 880; Height = 620;
        MinWidth = 600; MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        UseLayoutRounding = true;

        _topics.SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
        _search.TextChanged += (_, _) => List();
        _topics.SelectionChanged += (_, _) =>
        {
            _page.Content = _topics.SelectedItem is ListBoxItem { Tag: HelpTopic topic } ? Body(topic) : null;
            _page.ScrollToTop();
        };
        AutomationProperties.SetName(_search, Strings.HelpWindow_Search);

        var side = new DockPanel { Width = 250, Margin = new(16, 16, 0, 16) };
        var search = new StackPanel();
        search.Children.Add(new TextBlock { Text = Strings.HelpWindow_Search });
        search.Children.Add(_search);
        DockPanel.SetDock(search, Dock.Top);
        side.Children.Add(search);
        side.Children.Add(_topics);
        var root = new DockPanel();
        DockPanel.SetDock(side, Dock.Left);
        root.Children.Add(side);
        root.Children.Add(_page);
        Content = root;
        List();
    }

    /// <summary>Lists the topics whose text holds every word searched for, and shows the first of them.</summary>
    private void List()
    {
        string[] words = _search.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        _topics.Items.Clear();
        foreach (var topic in HelpTopic.All.Where(t => words.All(w => t.SearchText.Contains(w, StringComparison.CurrentCultureIgnoreCase))))
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(2, 4, 2, 4) };
            row.Children.Add(new TextBlock { Text = topic.Glyph, Width = 28, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(new TextBlock { Text = topic.Title });
            _topics.Items.Add(new ListBoxItem { Content = row, Tag = topic });
        }
        _topics.SelectedIndex = _topics.Items.Count > 0 ? 0 : -1;
    }

    /// <summary>A topic as it reads: its title, then each block in order. The welcome window shows one too.</summary>
    internal static StackPanel Body(HelpTopic topic)
    {
        var body = new StackPanel { Margin = new(24, 16, 24, 24), MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Left };
        body.Children.Add(new TextBlock { Text = topic.Title, FontSize = 20, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        foreach (var block in topic.Blocks)
        {
            switch (block)
            {
                case HelpTopic.Paragraph paragraph:
                    body.Children.Add(Line("", paragraph.Key));
                    break;
                case HelpTopic.Points points:
                    foreach (string key in points.Keys) body.Children.Add(Line("\u2022", key));
                    break;
                case HelpTopic.Steps steps:
                    for (int i = 0; i < steps.Keys.Length; i++) body.Children.Add(Line($"{i + 1}.", steps.Keys[i]));
                    break;
                case HelpTopic.Shortcuts shortcuts:
                    foreach (var (keys, action) in shortcuts.Items) body.Children.Add(Line(keys, action, 150));
                    break;
                case HelpTopic.Link link:
                    var hyperlink = new Hyperlink(new Run(HelpTopic.Text(link.Key)));
                    hyperlink.Click += (_, _) => LinkOpener.Open(new Uri(link.Url));
                    body.Children.Add(new TextBlock(hyperlink) { Margin = new(0, 10, 0, 0) });
                    break;
            }
        }
        return body;
    }

    /// <summary>One line of a topic, after its mark - a bullet, a step's number or a shortcut's keys - in a column of its own.</summary>
    private static DockPanel Line(string mark, string key, double markWidth = 24)
    {
        var line = new DockPanel { Margin = new(0, 10, 0, 0) };
        if (mark.Length > 0)
        {
            var shown = new TextBlock { Text = mark, Width = markWidth };
            DockPanel.SetDock(shown, Dock.Left);
            line.Children.Add(shown);
        }
        line.Children.Add(new TextBlock { Text = HelpTopic.Text(key), TextWrapping = TextWrapping.Wrap });
        return line;
    }
}
