using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace TorveTra.Foundation;

/// <summary>
/// The pieces every settings page is drawn with — cards of rows, headings, notes, switches, buttons
/// and links — in the <see cref="SettingsPalette"/> colours.
/// </summary>
public static class SettingsParts
{
    /// <summary>The symbol font the sidebar's and the links' marks are drawn in.</summary>
    internal static readonly FontFamily Symbols = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>
    /// Parsed templates are thread-bound WPF objects, so each thread keeps its own.
    /// </summary>
    [ThreadStatic] private static ControlTemplate? s_switch;
    [ThreadStatic] private static ControlTemplate? s_line;

    /// <summary>Rows drawn as one card, a hairline between each two; a hidden row takes its line with it.</summary>
    public static Border Card(params UIElement[] rows)
    {
        var stack = new StackPanel();
        for (var i = 0; i < rows.Length; i++)
        {
            var line = new Border { Child = rows[i], BorderThickness = new Thickness(0, i == 0 ? 0 : 1, 0, 0) };
            line.SetResourceReference(Border.BorderBrushProperty, SettingsPalette.Border);
            line.SetBinding(UIElement.VisibilityProperty, new Binding(nameof(UIElement.Visibility)) { Source = rows[i] });
            stack.Children.Add(line);
        }
        var card = new Border { Child = stack, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1) };
        card.SetResourceReference(Border.BackgroundProperty, SettingsPalette.Surface);
        card.SetResourceReference(Border.BorderBrushProperty, SettingsPalette.Border);
        return card;
    }

    /// <summary>
    /// One setting: its name, with the detail beneath when there is one, in a stack on the left, and
    /// the control on the right.
    /// </summary>
    public static Grid Row(string name, string? detail, UIElement control)
    {
        var row = new Grid { Margin = new Thickness(16, 10, 16, 10), MinHeight = 32 };
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var label = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
        label.Children.Add(Text(name, 14, FontWeights.Normal));
        if (detail is not null) label.Children.Add(Sub(detail));
        row.Children.Add(label);
        if (control is FrameworkElement { VerticalAlignment: VerticalAlignment.Stretch } element)
            element.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(control, 1);
        row.Children.Add(control);
        return row;
    }

    /// <summary>Small secondary text.</summary>
    public static TextBlock Sub(string text)
    {
        var block = new TextBlock { Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
        block.SetResourceReference(TextBlock.ForegroundProperty, SettingsPalette.Text2);
        return block;
    }

    /// <summary>The heading over a group of settings.</summary>
    public static TextBlock GroupTitle(string text)
    {
        var title = Text(text, 13, SettingsPanel.Heading);
        title.Margin = new Thickness(2, 24, 0, 8);
        return title;
    }

    /// <summary>A footnote under a group of settings.</summary>
    public static TextBlock Note(string text)
    {
        var note = Sub(text);
        note.Margin = new Thickness(2, 8, 2, 0);
        return note;
    }

    /// <summary>A pill toggle, in the accent when on.</summary>
    public static CheckBox Switch() => new()
    {
        Template = s_switch ??= Template(
            "<ControlTemplate TargetType=\"CheckBox\"><Border x:Name=\"Track\" Width=\"40\" Height=\"20\" CornerRadius=\"10\" " +
            "Background=\"{DynamicResource SetSwitchOff}\"><Ellipse x:Name=\"Knob\" Width=\"14\" Height=\"14\" Margin=\"3,0\" " +
            "HorizontalAlignment=\"Left\" Fill=\"{DynamicResource SetSurface}\" /></Border><ControlTemplate.Triggers>" +
            "<Trigger Property=\"IsChecked\" Value=\"True\"><Setter TargetName=\"Track\" Property=\"Background\" Value=\"{DynamicResource SetAccent}\" />" +
            "<Setter TargetName=\"Knob\" Property=\"HorizontalAlignment\" Value=\"Right\" /><Setter TargetName=\"Knob\" Property=\"Fill\" " +
            "Value=\"{DynamicResource SetOnAccent}\" /></Trigger><Trigger Property=\"IsEnabled\" Value=\"False\">" +
            "<Setter Property=\"Opacity\" Value=\"0.5\" /></Trigger></ControlTemplate.Triggers></ControlTemplate>"),
        Cursor = Cursors.Hand,
    };

    /// <summary>A button that acts on a click.</summary>
    public static Button Button(string text, Action action)
    {
        var button = new Button { Content = text, MinWidth = 80, Padding = new Thickness(12, 4, 12, 4) };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>A link in running text.</summary>
    public static FrameworkElement Link(string text, Action action, string? tip)
    {
        var link = new Hyperlink(new Run(text));
        link.SetResourceReference(TextElement.ForegroundProperty, SettingsPalette.AccentText);
        link.Click += (_, _) => action();
        return new TextBlock(link) { ToolTip = tip };
    }

    /// <summary>
    /// A row that is a link as a whole: its text, the detail beneath when there is one, and where
    /// <paramref name="mark"/>, an arrow at the end — out of the app when <paramref name="external"/>.
    /// </summary>
    public static Button LinkLine(string text, Action action, string? tip, bool mark, string? detail, bool external)
    {
        var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(Text(text, 14, FontWeights.Normal));
        if (detail is not null) words.Children.Add(Sub(detail));
        var content = new DockPanel();
        if (mark)
        {
            var arrow = new TextBlock
            {
                Text = external ? "\uE8A7" : "\uE76C",
                FontFamily = Symbols,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0),
            };
            arrow.SetResourceReference(TextBlock.ForegroundProperty, SettingsPalette.Text2);
            DockPanel.SetDock(arrow, Dock.Right);
            content.Children.Add(arrow);
        }
        content.Children.Add(words);
        var line = new Button
        {
            Content = content,
            ToolTip = tip,
            Cursor = Cursors.Hand,
            Padding = new Thickness(16, 10, 16, 10),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Template = s_line ??= Template(
                "<ControlTemplate TargetType=\"Button\"><Border x:Name=\"Back\" Background=\"Transparent\" Padding=\"{TemplateBinding Padding}\">" +
                "<ContentPresenter HorizontalAlignment=\"{TemplateBinding HorizontalContentAlignment}\" /></Border><ControlTemplate.Triggers>" +
                "<Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"Back\" Property=\"Background\" " +
                "Value=\"{DynamicResource SetSurface2}\" /></Trigger></ControlTemplate.Triggers></ControlTemplate>"),
        };
        AutomationProperties.SetName(line, text);
        line.Click += (_, _) => action();
        return line;
    }

    /// <summary>A titled card.</summary>
    public static StackPanel Group(string title, params UIElement[] rows)
    {
        var group = new StackPanel();
        group.Children.Add(GroupTitle(title));
        group.Children.Add(Card(rows));
        return group;
    }

    /// <summary>The About page: the logo beside the product and its version, the summary, then the links, the
    /// privacy group and the closing lines.</summary>
    public static StackPanel About(ImageSource? logo, string product, string version, string summary,
        UIElement links, UIElement privacy, UIElement mark)
    {
        var head = new StackPanel { Orientation = Orientation.Horizontal };
        if (logo is not null)
            head.Children.Add(new Image { Source = logo, Width = 64, Height = 64, Margin = new Thickness(0, 0, 16, 0) });
        var name = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        name.Children.Add(Text(product, 22, FontWeights.SemiBold));
        name.Children.Add(Sub(version));
        head.Children.Add(name);
        var about = new StackPanel();
        about.Children.Add(head);
        var words = Text(summary, 14, FontWeights.Normal);
        words.Margin = new Thickness(0, 14, 0, 0);
        about.Children.Add(words);
        about.Children.Add(links);
        about.Children.Add(privacy);
        about.Children.Add(mark);
        return about;
    }

    /// <summary>Wrapping text in the palette's text colour.</summary>
    internal static TextBlock Text(string text, double size, FontWeight weight)
    {
        var block = new TextBlock { Text = text, FontSize = size, FontWeight = weight, TextWrapping = TextWrapping.Wrap };
        block.SetResourceReference(TextBlock.ForegroundProperty, SettingsPalette.Text);
        return block;
    }

    internal static ControlTemplate Template(string xaml) => (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
        xaml.Replace("<ControlTemplate ", "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
            "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" ", StringComparison.Ordinal));
}
