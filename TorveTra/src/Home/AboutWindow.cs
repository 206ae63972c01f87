/*
 * Builds the About window's content and keeps at most one About window open at a time, held in a
 * static field that is cleared again when that window closes. Panel builds the whole content as a
 * stack of logo, name, version, summary, action buttons, links and footer; the standalone window
 * passes false, and the combined window passes true to get left alignment and no settings button.
 * Version turns the running assembly's version into display text. The acknowledgements link opens
 * a separate plain-text window each time it is clicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TorveTra.Direct;
using TorveTra.Foundation;
using TorveTra.Resources;
using Documents = System.Windows.Documents;
using IO = System.IO;
using Reflection = System.Reflection;
using CultureInfo = System.Globalization.CultureInfo;

namespace TorveTra.Home;

/// <summary>The About window: the product, its version and its links.</summary>
public sealed class AboutWindow : Window
{
    /// <summary>
    /// The single open About window, or null; ShowSingle sets it and the Closed handler clears it.
    /// </summary>
    static AboutWindow? s_shown;

    /// <summary>Bring the About window forward, or open it when it isn't shown.</summary>
    public static void ShowSingle(Window? owner)
    {
        // When this returns true, a retry of this same call with the same owner has been handed
        // over, so this call stops here.
        if (WindowClosing.WaitIfClosing(ref s_shown, () => ShowSingle(owner)))
        {
            return;
        }
        if (s_shown is null)
        {
            s_shown = new AboutWindow();
            // Only a visible owner that is not closing gets to own the window, and never in an
            // off-screen run.
            if (owner is { IsVisible: true } && !WindowClosing.IsClosingOrClosed(owner) && !AppWindows.Offscreen)
            {
                s_shown.Owner = owner;
                s_shown.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            if (AppWindows.Offscreen)
            {
                AppWindows.PlaceOffscreen(s_shown);
            }
            // Clearing the field on close makes the next ShowSingle build a fresh window instead
            // of activating a closed one.
            s_shown.Closed += (_, _) => s_shown = null;
            s_shown.Show();
        }
        // `Activate` on a window hidden off screen would bring it forward as well.
        if (!AppWindows.Offscreen)
        {
            s_shown.Activate();
        }
    }

    /// <summary>The running version, with the build where there is one and the revision in parentheses.</summary>
    public static string Version
    {
        get
        {
            System.Version version = Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new System.Version(1, 0, 0, 1);
            string release = version.Build > 0 ? $"{version.Major}.{version.Minor}.{version.Build}" : $"{version.Major}.{version.Minor}";
            return version.Revision > 0 ? string.Create(CultureInfo.InvariantCulture, $"{release} ({version.Revision})") : release;
        }
    }

    private AboutWindow()
    {
        // Implicit styles are looked up by the exact type, so this points the subclass at the
        // style keyed for Window.
        SetResourceReference(StyleProperty, typeof(Window));
        Title = Strings.About_Title;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Passing false gives the centred, padded layout that includes the settings button.
        Content = WindowFit.Scrolling(Panel(this, false));
    }

    /// <summary>The content, also used in the combined window.</summary>
    public static StackPanel Panel(Window owner, bool compact)
    {
        // The compact layout aligns everything to the left, and the full layout centres it.
        HorizontalAlignment center = compact ? HorizontalAlignment.Left : HorizontalAlignment.Center;
        StackPanel panel = new()
        {
            Margin = compact ? new Thickness(0) : new Thickness(40, 32, 40, 28),
            MinWidth = 340,
        };

        panel.Children.Add(new Image
        {
            Source = AppIcons.Logo,
            Width = 96,
            Height = 96,
            HorizontalAlignment = center,
        });
        panel.Children.Add(new TextBlock
        {
            // The product name, never translated or inflected.
            Text = "Studio",
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = center,
            Margin = new Thickness(0, 14, 0, 0),
        });
        panel.Children.Add(new TextBlock
        {
            Text = string.Format(CultureInfo.CurrentCulture, Strings.About_Version, Version),
            Opacity = 0.75,
            HorizontalAlignment = center,
            Margin = new Thickness(0, 4, 0, 0),
        });
        // The summary wraps within 340 units in the full layout and 520 in the compact one.
        panel.Children.Add(new TextBlock
        {
            Text = Strings.About_Summary,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = compact ? TextAlignment.Left : TextAlignment.Center,
            MaxWidth = compact ? 520 : 340,
            HorizontalAlignment = center,
            Margin = new Thickness(0, 14, 0, 0),
        });

        StackPanel actions = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = center, Margin = new Thickness(0, 18, 0, 0) };
        Button welcome = new() { Content = Strings.Help_WelcomeGuide, MinWidth = 120 };
        welcome.Click += (_, _) => WelcomeWindow.ShowSingle();
        actions.Children.Add(welcome);
        // Settings are left out of the combined window.
        if (!compact)
        {
            Button settings = new()
            {
                Content = Strings.About_Settings,
                MinWidth = 120,
                Margin = new Thickness(8, 0, 0, 0),
            };
            // A null section is passed, so no particular section is named.
            settings.Click += (_, _) => SettingsPages.Show(default(SettingsPages.Section?));
            actions.Children.Add(settings);
        }
        // The button is built elsewhere, so its spacing is set here to match its neighbours.
        Button review = ReviewWindow.CommandButton(120);
        review.Margin = new Thickness(8, 0, 0, 0);
        actions.Children.Add(review);
        Button suggest = new()
        {
            Content = Strings.Idea_Suggest,
            MinWidth = 120,
            Margin = new Thickness(8, 0, 0, 0),
        };
        suggest.Click += (_, _) => InstallationIdSection.SuggestFeature();
        actions.Children.Add(suggest);
        panel.Children.Add(actions);

        StackPanel links = new() { HorizontalAlignment = center, Margin = new Thickness(0, 16, 0, 0) };
        links.Children.Add(Link(Strings.About_Website, () => LinkOpener.Open(Website.Home), center));
        links.Children.Add(Link(Strings.About_Privacy, () => LinkOpener.Open(Website.PrivacyPolicy), center));
        links.Children.Add(Link(Strings.About_Support, () => LinkOpener.Open(Website.Support), center));
        // The owner is captured so the acknowledgements window can be centred over the window that
        // holds this panel.
        links.Children.Add(Link(Strings.About_Acknowledgements, () => ShowAcknowledgements(owner), center));
        panel.Children.Add(links);

        panel.Children.Add(new TextBlock
        {
            Text = Strings.About_Copyright,
            FontSize = 12,
            Opacity = 0.6,
            HorizontalAlignment = center,
            Margin = new Thickness(0, 18, 0, 0),
        });
        panel.Children.Add(new TextBlock
        {
            Text = Strings.About_MadeIn,
            FontSize = 12,
            Opacity = 0.6,
            HorizontalAlignment = center,
            Margin = new Thickness(0, 2, 0, 0),
        });
        return panel;
    }

    static TextBlock Link(string text, System.Action action, HorizontalAlignment align)
    {
        // A hyperlink is an inline element and has to sit inside a TextBlock to be shown.
        Documents.Hyperlink hyperlink = new(new Documents.Run(text));
        hyperlink.Click += (_, _) => action();
        return new TextBlock(hyperlink)
        {
            HorizontalAlignment = align,
            Margin = new Thickness(0, 3, 0, 3),
        };
    }

    internal static void ShowAcknowledgements(Window? owner)
    {
        string path = IO.Path.Combine(AppContext.BaseDirectory, "Acknowledgements.txt");
        // A missing file still opens the window, showing empty text.
        string text = IO.File.Exists(path) ? IO.File.ReadAllText(path) : "";

        // Unlike the About window, this one is not tracked, so each click opens another copy.
        Window window = new()
        {
            Title = Strings.About_Acknowledgements,
            Width = 720,
            Height = 560,
            Content = new TextBox
            {
                Text = text,
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                FontFamily = new System.Windows.Media.FontFamily("Cascadia Mono, Consolas"),
                FontSize = 12,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(12),
            },
        };
        // The same owner rule as in ShowSingle; in a check run the window opens off screen, as
        // every window does.
        if (owner is { IsVisible: true } && !WindowClosing.IsClosingOrClosed(owner))
        {
            window.Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        if (AppWindows.Offscreen) AppWindows.PlaceOffscreen(window);
        // The style is set by reference, as in the constructor, so a plain Window picks up the
        // app's window style.
        window.SetResourceReference(StyleProperty, typeof(Window));
        window.Show();
    }
}
