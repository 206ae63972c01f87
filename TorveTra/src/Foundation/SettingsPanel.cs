using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TorveTra.Foundation;

/// <summary>
/// What a settings window shows: a sidebar of sections under the product's name, with a footer at
/// its foot, and the page of the section chosen, under its title, with a close button beneath.
/// Each page is built the first time its section is chosen and kept after.
/// </summary>
public sealed class SettingsPanel : Grid
{
    /// <summary>The weight headings are set in, by which a page tells its headings from other text.</summary>
    public static readonly FontWeight Heading = FontWeights.SemiBold;

    [ThreadStatic] private static ControlTemplate? s_entry;

    private readonly List<SettingsPage> _pages;
    /// <summary>Each page built so far, and what shows it — the page in its scroller, or the page itself.</summary>
    private readonly Dictionary<string, (FrameworkElement Page, FrameworkElement Shown)> _built = [];
    private readonly ContentControl _page = new() { Focusable = false };
    private readonly ContentControl _tools = new() { Focusable = false, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _title = SettingsParts.Text("", 20, Heading);

    /// <summary>Raised by the close button, or Escape.</summary>
    public event Action? CloseRequested;

    /// <summary>Raised with the section's id each time one is shown.</summary>
    public event Action<string>? SectionChanged;

    /// <summary>The sidebar; each entry's Tag is its section's id.</summary>
    public ListBox Sections { get; } = new() { BorderThickness = new Thickness(0), Background = Brushes.Transparent };

    public string? SelectedId => (Sections.SelectedItem as ListBoxItem)?.Tag as string;

    public SettingsPanel(List<SettingsPage> pages, string close, UIElement footer, ImageSource? mark, string product,
        string version)
    {
        _pages = pages;
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        ColumnDefinitions.Add(new ColumnDefinition());
        SetResourceReference(BackgroundProperty, SettingsPalette.Background);

        var name = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 0, 0, 16) };
        if (mark is not null)
            name.Children.Add(new Image { Source = mark, Width = 16, Height = 16, Margin = new Thickness(0, 0, 8, 0) });
        name.Children.Add(SettingsParts.Text(product, 14, Heading));
        var number = SettingsParts.Sub(version);
        number.Margin = new Thickness(8, 0, 0, 0);
        number.VerticalAlignment = VerticalAlignment.Center;
        name.Children.Add(number);

        ScrollViewer.SetHorizontalScrollBarVisibility(Sections, ScrollBarVisibility.Disabled);
        AutomationProperties.SetName(Sections, TorveTra.Resources.Strings.Settings_WindowTitle);
        foreach (var page in pages) Sections.Items.Add(Entry(page));
        Sections.SelectionChanged += (_, _) =>
        {
            if (SelectedId is { } id) Show(id);
        };

        var side = new DockPanel();
        DockPanel.SetDock(name, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        side.Children.Add(name);
        side.Children.Add(footer);
        side.Children.Add(Sections);
        var sidebar = new Border { Child = side, Padding = new Thickness(12, 18, 12, 12) };
        sidebar.SetResourceReference(Border.BackgroundProperty, SettingsPalette.Side);
        Children.Add(sidebar);

        var head = new DockPanel { Margin = new Thickness(32, 24, 32, 8) };
        DockPanel.SetDock(_tools, Dock.Right);
        head.Children.Add(_tools);
        head.Children.Add(_title);
        var closing = new Button
        {
            Content = close,
            MinWidth = 96,
            Padding = new Thickness(12, 4, 12, 4),
            IsCancel = true,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(32, 8, 32, 16),
        };
        closing.Click += (_, _) => CloseRequested?.Invoke();
        var main = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        DockPanel.SetDock(closing, Dock.Bottom);
        main.Children.Add(head);
        main.Children.Add(closing);
        main.Children.Add(_page);
        SetColumn(main, 1);
        Children.Add(main);
    }

    /// <summary>Shows the section with this id; an id no section has changes nothing.</summary>
    public void Select(string id)
    {
        if (Sections.Items.OfType<ListBoxItem>().FirstOrDefault(item => (string?)item.Tag == id) is { } item)
            Sections.SelectedItem = item;
    }

    /// <summary>Puts the keyboard on the sidebar's chosen entry.</summary>
    public void FocusSections() => (Sections.SelectedItem as ListBoxItem)?.Focus();

    /// <summary>The page of the section with this id, or null while it has not been built.</summary>
    public DependencyObject? PageOf(string id) => _built.TryGetValue(id, out var built) ? built.Page : null;

    private void Show(string id)
    {
        var page = _pages.First(p => p.Id == id);
        // Built before SectionChanged, so what listens finds the page there.
        if (!_built.TryGetValue(id, out var built))
        {
            var content = page.Build();
            content.Margin = new Thickness(32, 4, 32, 24);
            built = (content, page.FillsPage ? content : WindowFit.Scrolling(content));
            _built[id] = built;
        }
        _title.Text = page.Title;
        _tools.Content = page.Tools?.Invoke();
        _page.Content = built.Shown;
        SectionChanged?.Invoke(id);
    }

    /// <summary>A sidebar entry: the section's mark and title, and a dot when it asks for attention.</summary>
    private static ListBoxItem Entry(SettingsPage page)
    {
        var row = new DockPanel();
        var glyph = new TextBlock
        {
            Text = page.Glyph,
            FontFamily = page.GlyphFont ?? SettingsParts.Symbols,
            FontSize = 16,
            Width = 28,
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(glyph, Dock.Left);
        row.Children.Add(glyph);
        if (page.Attention is { } attention)
        {
            var dot = new Ellipse { Width = 8, Height = 8, ToolTip = attention, VerticalAlignment = VerticalAlignment.Center };
            dot.SetResourceReference(Shape.FillProperty, SettingsPalette.Accent);
            DockPanel.SetDock(dot, Dock.Right);
            row.Children.Add(dot);
        }
        row.Children.Add(new TextBlock { Text = page.Title, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
        var item = new ListBoxItem
        {
            Content = row,
            Tag = page.Id,
            Template = s_entry ??= SettingsParts.Template(
                "<ControlTemplate TargetType=\"ListBoxItem\"><Border x:Name=\"Back\" Background=\"Transparent\" CornerRadius=\"6\" " +
                "Padding=\"10,7\" Margin=\"0,1\"><ContentPresenter /></Border><ControlTemplate.Triggers><Trigger Property=\"IsMouseOver\" " +
                "Value=\"True\"><Setter TargetName=\"Back\" Property=\"Background\" Value=\"{DynamicResource SetSurface2}\" /></Trigger>" +
                "<Trigger Property=\"IsSelected\" Value=\"True\"><Setter TargetName=\"Back\" Property=\"Background\" " +
                "Value=\"{DynamicResource SetSelected}\" /></Trigger></ControlTemplate.Triggers></ControlTemplate>"),
        };
        item.SetResourceReference(Control.ForegroundProperty, SettingsPalette.Text);
        AutomationProperties.SetName(item, page.Title);
        return item;
    }
}
