using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace TorveTra.Foundation;

/// <summary>
/// Gives a <see cref="ScrollViewer"/>'s content room beside its scroll bars, so a shown bar
/// doesn't lie over the content. VerticalShown/HorizontalShown say whether each bar is
/// showing; the room is added to the presenter's own margin rather than replacing it.
/// </summary>
public static class ScrollRoom
{
    /// <summary>The gap kept between the content and a shown bar.</summary>
    public const double Least = 8;

    /// <summary>The least gap between the content and the viewport's edge.</summary>
    public const double Edge = 4;

    /// <summary>
    /// The bar's width/height assumed while the live bar has no size yet; the live bar's own
    /// size supersedes it.
    /// </summary>
    private const double FluentBar = 12;

    public static readonly DependencyProperty VerticalShownProperty =
        DependencyProperty.RegisterAttached("VerticalShown", typeof(bool), typeof(ScrollRoom),
            new PropertyMetadata(false, Changed));

    public static readonly DependencyProperty HorizontalShownProperty =
        DependencyProperty.RegisterAttached("HorizontalShown", typeof(bool), typeof(ScrollRoom),
            new PropertyMetadata(false, Changed));

    /// <summary>
    /// Also keeps a gap of at least <see cref="Edge"/> between the content and the viewport's
    /// edge. Not applied where the scroller belongs to a text box, password box, combo box or
    /// menu.
    /// </summary>
    public static readonly DependencyProperty EdgesProperty =
        DependencyProperty.RegisterAttached("Edges", typeof(bool), typeof(ScrollRoom),
            new PropertyMetadata(false, EdgesChanged));

    /// <summary>
    /// The content's margin from before we first changed it, so a repeat pass measures from
    /// it and not from our own write.
    /// </summary>
    private static readonly DependencyProperty OwnContentMarginProperty =
        DependencyProperty.RegisterAttached("OwnContentMargin", typeof(Thickness?), typeof(ScrollRoom),
            new PropertyMetadata(null));

    /// <summary>The presenter's margin from before we first changed it.</summary>
    private static readonly DependencyProperty OwnMarginProperty =
        DependencyProperty.RegisterAttached("OwnMargin", typeof(Thickness?), typeof(ScrollRoom),
            new PropertyMetadata(null));

    public static bool GetEdges(DependencyObject element) => (bool)element.GetValue(EdgesProperty);
    public static void SetEdges(DependencyObject element, bool value) => element.SetValue(EdgesProperty, value);

    public static bool GetVerticalShown(DependencyObject element) =>
        (bool)element.GetValue(VerticalShownProperty);
    public static void SetVerticalShown(DependencyObject element, bool value) =>
        element.SetValue(VerticalShownProperty, value);

    public static bool GetHorizontalShown(DependencyObject element) =>
        (bool)element.GetValue(HorizontalShownProperty);
    public static void SetHorizontalShown(DependencyObject element, bool value) =>
        element.SetValue(HorizontalShownProperty, value);

    private static void EdgesChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        // Only a change to true on a ScrollViewer hooks the handlers.
        if (element is not ScrollViewer scroller || e.NewValue is not true) return;
        scroller.Loaded += (_, _) => Apply(scroller);
        // Re-applies whenever the scroller's own extent or viewport changes.
        scroller.ScrollChanged += (_, args) =>
        {
            // ScrollChanged bubbles up from nested scrollers, so only this scroller's own events
            // are handled.
            if (!ReferenceEquals(args.OriginalSource, scroller)) return;
            // A plain scroll moves only the offset and needs no new room, so only extent or
            // viewport changes re-apply.
            if (args.ExtentHeightChange != 0 || args.ExtentWidthChange != 0
                || args.ViewportHeightChange != 0 || args.ViewportWidthChange != 0)
                Apply(scroller);
        };
    }

    private static void Changed(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        if (element is not ScrollViewer scroller) return;

        void OnLoaded(object sender, RoutedEventArgs args)
        {
            // The handler removes itself, so a later Loaded doesn't run the pass again.
            scroller.Loaded -= OnLoaded;
            Apply(scroller);
        }

        // Before the template is applied no presenter can be found, so the pass waits for Loaded.
        if (!Apply(scroller))
            scroller.Loaded += OnLoaded;
    }

    /// <returns>Whether the presenter was found.</returns>
    private static bool Apply(ScrollViewer scroller)
    {
        var presenter = Presenter(scroller);
        if (presenter == null) return false;

        // The first stored margin is always the base, so repeat passes don't stack. With a right
        // margin of 0 and 20 of room, every pass gives 20, not 20 then 40.
        var originalMargin = (Thickness?)presenter.GetValue(OwnMarginProperty) ?? presenter.Margin;
        presenter.SetValue(OwnMarginProperty, originalMargin);

        var content = scroller.Content as FrameworkElement;
        if (GetEdges(scroller) && content != null && !HostsText(scroller))
        {
            var originalContentMargin = (Thickness?)content.GetValue(OwnContentMarginProperty)
                ?? content.Margin;
            content.SetValue(OwnContentMarginProperty, originalContentMargin);
            // Each side is raised to at least Edge and never lowered: (0, 10, 2, 4) becomes (4,
            // 10, 4, 4).
            var edged = new Thickness(
                Math.Max(originalContentMargin.Left, Edge),
                Math.Max(originalContentMargin.Top, Edge),
                Math.Max(originalContentMargin.Right, Edge),
                Math.Max(originalContentMargin.Bottom, Edge));
            // Writes only when the value differs, since a margin change triggers layout and
            // ScrollChanged again.
            if (content.Margin != edged) content.Margin = edged;
        }

        // Counts against the room the content's current right margin, which includes any Edge gap
        // set just above.
        var right = GetVerticalShown(scroller)
            ? Room(Bar(scroller, "PART_VerticalScrollBar")?.ActualWidth, content?.Margin.Right ?? 0)
            : 0;
        var bottom = GetHorizontalShown(scroller)
            ? Room(Bar(scroller, "PART_HorizontalScrollBar")?.ActualHeight, content?.Margin.Bottom ?? 0)
            : 0;
        // Room goes only on the right and bottom, where the bars sit; left and top keep the stored
        // margin.
        var roomed = new Thickness(originalMargin.Left, originalMargin.Top,
            originalMargin.Right + right, originalMargin.Bottom + bottom);
        if (presenter.Margin != roomed) presenter.Margin = roomed;
        return true;
    }

    /// <summary>
    /// Whether the scroller belongs to a text box, password box, combo box or menu, whose
    /// content keeps its own margins.
    /// </summary>
    private static bool HostsText(ScrollViewer scroller) => scroller.TemplatedParent is
        TextBoxBase or PasswordBox or ComboBox or MenuBase or MenuItem;

    /// <summary>
    /// The room a shown bar needs: its size (or <see cref="FluentBar"/> before it has one)
    /// plus <see cref="Least"/>, less what the content's own margin already gives.
    /// </summary>
    internal static double Room(double? bar, double contentMargin) =>
        Math.Max(0, (bar is > 0 ? bar.Value : FluentBar) + Least - contentMargin);

    /// <summary>
    /// Null when there is no template or the part is missing or isn't a ScrollBar; Room then uses
    /// FluentBar.
    /// </summary>
    private static ScrollBar? Bar(ScrollViewer scroller, string name) =>
        scroller.Template?.FindName(name, scroller) as ScrollBar;

    /// <summary>The scroller's content presenter, by its template name or else by search.</summary>
    private static FrameworkElement? Presenter(ScrollViewer scroller)
    {
        if (scroller.Template == null) return null;

        var named = scroller.Template.FindName("PART_ScrollContentPresenter", scroller)
            as ScrollContentPresenter;
        if (named != null) return named;
        // Depth-first, stopping at nested ScrollViewers.
        return Find(scroller, scroller);
    }

    private static ScrollContentPresenter? Find(DependencyObject root, ScrollViewer scroller)
    {
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            // Only the presenter built for this scroller's template counts.
            if (child is ScrollContentPresenter presenter
                && ReferenceEquals(presenter.TemplatedParent, scroller))
            {
                return presenter;
            }

            // A nested scroller's presenter belongs to it, so its subtree is skipped.
            if (child is ScrollViewer) continue;
            var found = Find(child, scroller);
            if (found != null) return found;
        }
        return null;

    }
}
