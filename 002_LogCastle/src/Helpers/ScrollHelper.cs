using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LogCastle.Helpers;

public static class ScrollHelper
{
    // The remembered at-bottom state per viewer; the table holds the viewers weakly, so a closed
    // tab's viewer is not kept alive by it.
    private static readonly ConditionalWeakTable<ScrollViewer, StrongBox<bool>> s_atBottom = new();

    /// <summary>The element itself when it is a ScrollViewer, else the first one in its visual tree.</summary>
    public static ScrollViewer? FindScrollViewer(DependencyObject root)
    {
        if (root is ScrollViewer sv) return sv;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var found = FindScrollViewer(VisualTreeHelper.GetChild(root, i));
            if (found is not null) return found;
        }
        return null;
    }

    public static bool IsAtBottom(ScrollViewer sv, double tolerance) =>
        sv.VerticalOffset >= sv.ScrollableHeight - tolerance;

    /// <summary>
    /// Whether the reader was at the bottom after the last scroll. A card that was just added grows
    /// the content before the deferred scroll to the bottom runs; for that moment the live position
    /// says "scrolled up" while the reader is still following. So the state is only updated by
    /// scroll changes that did not come from the content growing.
    /// </summary>
    public static bool GetCachedAtBottom(ScrollViewer sv)
    {
        if (s_atBottom.TryGetValue(sv, out var box)) return box.Value;
        box = new StrongBox<bool>(IsAtBottom(sv, 4));
        s_atBottom.Add(sv, box);
        sv.ScrollChanged += (_, e) =>
        {
            if (e.ExtentHeightChange == 0) box.Value = IsAtBottom(sv, 4);
        };
        return box.Value;
    }

    /// <summary>
    /// The pane's ScrollViewer by its name ("svChat0a"), or else the one inside the pane's list,
    /// whose name has "ic" in place of "sv" ("icChat0a").
    /// </summary>
    public static ScrollViewer? GetPaneScrollViewer(UserControl uc, string scrollViewerName)
    {
        if (uc.FindName(scrollViewerName) is ScrollViewer sv) return sv;
        if (!scrollViewerName.StartsWith("sv", StringComparison.Ordinal)) return null;
        return uc.FindName("ic" + scrollViewerName[2..]) is DependencyObject list ? FindScrollViewer(list) : null;
    }
}
