/*
 * Draws the quote bar over a reply and keeps it current. Bind stores the message hash and user
 * name and renders; Refresh, also run each second while loaded, finds the entry in the child-hash
 * reply map whose PalaceName matches the user name, then the parent message by hash, and redraws
 * only when parent hash, name or full excerpt changed. The last shown parent hash is what a click
 * uses to find and select the parent row in the hosting ListBox.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LogCastle.Models;
using LogCastle.Services;
using LogCastle.ViewModels;
using MaterialDesignThemes.Wpf;

namespace LogCastle.Views;

/// Thin "↪ Replied to <name>" bar above the bubble. Shows the parent message's author and an
/// excerpt of its body; the reply entry is matched on the row's user name. Clicking the bar
/// scrolls to the parent message.
public sealed class ReplyQuoteControl : UserControl
{
    /// <summary>
    /// One shared accent colour; the tile, border and rule brushes reuse its RGB at alphas 33, 92
    /// and 217 out of 255, roughly 13%, 36% and 85% opacity.
    /// </summary>
    private static readonly Color  AccentRgb          = Color.FromRgb(0x5B, 0x8C, 0xFF);
    private static readonly SolidColorBrush s_quoteTileSurface = FreezeBrush(new SolidColorBrush(Color.FromArgb(33,  AccentRgb.R, AccentRgb.G, AccentRgb.B)));
    private static readonly SolidColorBrush s_quoteTileBorder  = FreezeBrush(new SolidColorBrush(Color.FromArgb(92,  AccentRgb.R, AccentRgb.G, AccentRgb.B)));
    private static readonly SolidColorBrush s_quoteRuleBrush   = FreezeBrush(new SolidColorBrush(Color.FromArgb(217, AccentRgb.R, AccentRgb.G, AccentRgb.B)));
    private static readonly SolidColorBrush s_accentLabelBrush = FreezeBrush(new SolidColorBrush(Color.FromArgb(242, 0xAA, 0xC3, 0xFF)));

    /// <summary>
    /// Frozen brushes are immutable, so one static instance can be shared by every control.
    /// </summary>
    private static SolidColorBrush FreezeBrush(SolidColorBrush b) { b.Freeze(); return b; }

    private System.IDisposable? _refreshTick;
    private readonly System.Windows.Controls.Border    _root;
    private readonly System.Windows.Controls.TextBlock _metaText;
    private readonly System.Windows.Controls.TextBlock _excerptText;
    /// <summary>
    /// Set while the bar is shown; HideIfShown and the unchanged check both rely on it, and the
    /// _last strings are cleared whenever it goes false.
    /// </summary>
    private bool   _lastVisible;
    private string _messageHash = "";
    private string _serverName = "";
    private string _userName   = "";
    /// <summary>
    /// ScrollToParent searches for this hash, so it refers to the parent currently shown.
    /// </summary>
    private string _lastParentHash = "";
    private string _lastParentName = "";
    private string _lastExcerpt    = "";

    public ReplyQuoteControl()
    {
        _root = new System.Windows.Controls.Border
        {
            Background        = s_quoteTileSurface,
            BorderBrush       = s_quoteTileBorder,
            BorderThickness   = new Thickness(1),
            CornerRadius      = new CornerRadius(7),
            // Left 0 lets the accent rule sit at the tile edge; top/bottom 6 give
            // vertical breathing room; right 10 insets from the right edge.
            Padding           = new Thickness(0, 6, 10, 6),
            Margin            = new Thickness(0, 0, 8, 4),
            Cursor            = System.Windows.Input.Cursors.Hand,
            SnapsToDevicePixels = true,
            UseLayoutRounding   = true,
        };

        var grid = new System.Windows.Controls.Grid();
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        // Auto column for the accent rule, star column for the name and excerpt, which take the
        // remaining width.
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });

        var rule = new System.Windows.Controls.Border
        {
            Width  = 2,
            Background = s_quoteRuleBrush,
            CornerRadius = new CornerRadius(1),
            VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            // Inset 8 px from the tile's left edge.
            Margin = new Thickness(8, 0, 8, 0),
        };
        System.Windows.Controls.Grid.SetColumn(rule, 0);
        grid.Children.Add(rule);

        var stack = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Vertical,
        };
        System.Windows.Controls.Grid.SetColumn(stack, 1);
        grid.Children.Add(stack);

        var meta = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 1),
        };
        var arrow = new MaterialDesignThemes.Wpf.PackIcon
        {
            Kind = MaterialDesignThemes.Wpf.PackIconKind.Reply,
            Width = 9, Height = 9,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 5, 0),
            Foreground = s_accentLabelBrush,
        };
        meta.Children.Add(arrow);

        _metaText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Foreground = s_accentLabelBrush,
        };
        meta.Children.Add(_metaText);
        stack.Children.Add(meta);

        _excerptText = new TextBlock
        {
            FontSize = 11.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = System.Windows.TextWrapping.NoWrap,
            Opacity = 0.72,
        };
        _excerptText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "MaterialDesignBody");
        stack.Children.Add(_excerptText);

        _root.Child = grid;
        Content = _root;

        // The click is always marked handled, so it never also reaches the row beneath, even when
        // ScrollToParent does nothing.
        _root.MouseLeftButtonUp += (_, e) => { ScrollToParent(); e.Handled = true; };

        // Hidden until Refresh finds a matching reply entry.
        Visibility = System.Windows.Visibility.Collapsed;
        Loaded   += (_, __) => { HookRefreshTick(); Refresh(); };
        Unloaded += (_, __) => UnhookRefreshTick();
    }

    /// Bind this control to a specific (message, server, user) tuple. Caller
    /// passes the row's MessageHash so per-render lookup is O(1).
    public void Bind(string messageHash, string serverName, string userName)
    {
        // Null arguments become empty strings, so Refresh's empty checks hide the bar.
        _messageHash = messageHash ?? "";
        _serverName  = serverName  ?? "";
        _userName    = userName    ?? "";
        Refresh();
    }

    public void Refresh()
    {
        var cfg = App.Settings.Config;
        if (!cfg.SyncEnabled || string.IsNullOrEmpty(_messageHash))
        {
            HideIfShown();
            return;
        }
        // A message with no list under its hash in the child-hash map shows no bar.
        if (!App.State.RepliesByChildHash.TryGetValue(_messageHash, out var list))
        {
            HideIfShown();
            return;
        }
        if (string.IsNullOrEmpty(_userName))
        {
            HideIfShown();
            return;
        }

        RemoteReplyEntry? entry;
        lock (list)
        {
            // First entry whose PalaceName equals the row's user name, compared case-sensitively,
            // read under the list's lock.
            entry = list.FirstOrDefault(e => string.Equals(e.PalaceName, _userName, System.StringComparison.Ordinal));
        }
        if (entry is null)
        {
            HideIfShown();
            return;
        }

        string parentName;
        string excerpt;
        // When the parent is not in the by-hash map, a placeholder name and hint are shown instead
        // and the bar still appears.
        if (App.State.MessagesByHash.TryGetValue(entry.ParentHash, out var parent))
        {
            parentName = parent.UserName;
            excerpt    = parent.Body ?? "";
        }
        else
        {
            parentName = "earlier message";
            excerpt    = "(scroll up to load earlier history)";
        }

        // Compares the untruncated excerpt, so a body change past the first 140 characters also
        // counts as a change.
        if (_lastVisible && _lastParentHash == entry.ParentHash
            && _lastParentName == parentName && _lastExcerpt == excerpt)
            return;

        _metaText.Text     = parentName;
        // Only the displayed text is cut to 140 characters; the cached excerpt stays whole.
        _excerptText.Text  = TruncateForDisplay(excerpt, 140);
        _lastParentHash    = entry.ParentHash;
        _lastParentName    = parentName;
        _lastExcerpt       = excerpt;
        _lastVisible       = true;
        Visibility = System.Windows.Visibility.Visible;
    }

    private void HideIfShown()
    {
        // Already hidden: nothing to clear, so repeated ticks without a match cost nothing.
        if (!_lastVisible) return;
        Visibility = System.Windows.Visibility.Collapsed;
        _lastVisible    = false;
        _lastParentHash = "";
        _lastParentName = "";
        _lastExcerpt    = "";
    }

    private static string TruncateForDisplay(string s, int max)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Line breaks become spaces so the excerpt fits the single NoWrap line; a CRLF pair
        // becomes two spaces.
        s = s.Replace('\n', ' ').Replace('\r', ' ');
        // Example: a 200-character body returns its first 140 characters plus "…", 141 in all; 140
        // or fewer are returned whole.
        return s.Length > max ? s.Substring(0, max) + "…" : s;
    }

    /// Find the parent row in the hosting ListBox and call ScrollIntoView on it.
    private void ScrollToParent()
    {
        // The parent is looked up by its message hash, not by user name.
        if (_lastParentHash == "" || !App.State.MessagesByHash.ContainsKey(_lastParentHash)) return;

        // Walk up to the hosting ListBox.
        System.Windows.DependencyObject? cur = this;
        // Climbs the visual tree until a ListBox or the root, where GetParent returns null.
        while (cur is not null && cur is not System.Windows.Controls.ListBox)
            cur = System.Windows.Media.VisualTreeHelper.GetParent(cur);
        // With no ListBox among the ancestors there is no list to scroll, so the click does
        // nothing.
        if (cur is not System.Windows.Controls.ListBox list) return;

        // Find the parent ChatCardData in the list's items by message hash.
        foreach (var item in list.Items)
        {
            // A linear search over the items; if no item has the parent's hash, the view is left
            // unchanged.
            if (item is ChatCardData cd && string.Equals(cd.MessageHash, _lastParentHash, System.StringComparison.Ordinal))
            {
                list.ScrollIntoView(item);
                // Selecting the item as well as scrolling to it marks which row is the parent.
                list.SelectedItem = item;
                return;
            }
        }
    }

    private void HookRefreshTick()
    {
        // Guards against a second registration when Loaded fires again without Unloaded in
        // between.
        if (_refreshTick == null)
            _refreshTick = App.State.Ticks.Register(System.TimeSpan.FromSeconds(1), Refresh,
                                                    "ReplyQuoteControl.Refresh");
    }

    private void UnhookRefreshTick()
    {
        // Nulling the field lets a later Loaded register a new tick.
        _refreshTick?.Dispose();
        _refreshTick = null;
    }
}
