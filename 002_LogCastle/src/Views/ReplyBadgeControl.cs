/*
 * Shows how many replies a message has and, when thread collapsing applies, the repliers, the last
 * reply time and an expand/collapse caret. Bind sets the message hash and clears the cached state;
 * Refresh reads the shared reply map and thread service each time and writes to the visuals only
 * when its inputs differ from the cached ones. HideIfShown and OnClick use the same cache, so the
 * _last fields stand for what is currently on screen.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MaterialDesignThemes.Wpf;
using LogCastle.Services;

namespace LogCastle.Views;

// Per-row reply badge. Loaded -> register a 1-second refresh tick on App.State.Ticks,
// Unloaded -> dispose it, so the badge keeps up with newly-arrived replies.
//
// When thread-collapse is eligible (Config.ThreadCollapseEnabled && count >= Threshold), the badge
// additionally renders a leading caret + summary text: "N replies — name1, name2 · last <time>".
// Clicking the badge toggles expansion via App.Threads.ToggleExpansion.
public sealed class ReplyBadgeControl : UserControl
{
    private System.IDisposable? _refreshTick;
    private readonly System.Windows.Controls.StackPanel _panel;
    private readonly MaterialDesignThemes.Wpf.PackIcon  _caret;
    private readonly MaterialDesignThemes.Wpf.PackIcon  _icon;
    private readonly System.Windows.Controls.TextBlock  _label;
    private bool            _lastCollapsed;
    private bool            _lastEligible;
    private long            _lastRecentAt;
    private string          _messageHash = "";
    /// <summary>
    /// -1 marks nothing rendered yet, so neither the unchanged check nor HideIfShown's early
    /// return, which tests for 0, can skip the first render or hide.
    /// </summary>
    private int             _lastCount = -1;
    private string          _lastNamesKey = "";

    public ReplyBadgeControl()
    {
        _panel = new StackPanel
        {
            Orientation         = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment   = System.Windows.VerticalAlignment.Center,
            Margin              = new System.Windows.Thickness(0, 2, 0, 2),
            Cursor              = System.Windows.Input.Cursors.Hand,
        };

        _caret = new MaterialDesignThemes.Wpf.PackIcon
        {
            Kind              = MaterialDesignThemes.Wpf.PackIconKind.MenuRight,
            Width             = 11,
            Height            = 11,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin            = new System.Windows.Thickness(0, 0, 2, 0),
            Visibility        = System.Windows.Visibility.Collapsed,
        };
        _caret.SetResourceReference(Control.ForegroundProperty, "MaterialDesign.Brush.Primary");
        _panel.Children.Add(_caret);

        _icon = new MaterialDesignThemes.Wpf.PackIcon
        {
            Kind                = MaterialDesignThemes.Wpf.PackIconKind.Reply,
            Width               = 11,
            Height              = 11,
            VerticalAlignment   = System.Windows.VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin              = new System.Windows.Thickness(0, 0, 4, 0),
        };
        _icon.SetResourceReference(Control.ForegroundProperty, "MaterialDesign.Brush.Primary");
        _panel.Children.Add(_icon);

        _label = new System.Windows.Controls.TextBlock
        {
            FontSize          = 11,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextTrimming      = System.Windows.TextTrimming.CharacterEllipsis,
        };
        _label.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "MaterialDesign.Brush.Primary");
        _panel.Children.Add(_label);

        _panel.MouseLeftButtonUp += OnClick;

        Content    = _panel;
        // Starts hidden; only Refresh makes it visible, once a bound message has at least one
        // reply.
        Visibility = System.Windows.Visibility.Collapsed;

        // Loaded can fire more than once; HookRefreshTick registers only when no tick is held, so
        // repeats add no second tick.
        Loaded   += (_, __) => { HookRefreshTick(); Refresh(); };
        Unloaded += (_, __) => UnhookRefreshTick();
    }

    public void Bind(string messageHash)
    {
        // Resetting the cache makes the next Refresh re-render, so a rebind to a different message
        // with the same count still updates the badge.
        _messageHash  = messageHash ?? "";
        _lastCount    = -1;
        _lastNamesKey = "";
        _lastRecentAt = 0;
        _lastCollapsed = false;
        _lastEligible  = false;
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
        int count = 0;
        if (App.State.RepliesByParentHash.TryGetValue(_messageHash, out var list))
            lock (list) count = list.Count;
        // A missing entry and an empty list both give zero, which hides the badge.
        if (count == 0)
        {
            HideIfShown();
            return;
        }

        var collapseSvc = App.Threads;
        bool eligible = cfg.ThreadCollapseEnabled
                        && collapseSvc != null
                        && count >= cfg.ThreadCollapseThreshold;
        // The service is asked for collapsed state only when eligible; below the threshold
        // collapsed stays false and no caret is drawn.
        bool collapsed = eligible && collapseSvc!.IsCollapsed(_messageHash);

        string text;
        string namesKey = "";
        long   recentAt = 0;
        if (eligible)
        {
            var names = collapseSvc!.GetRecentReplierNames(_messageHash, 3);
            recentAt  = collapseSvc.GetMostRecentReplyAt(_messageHash);
            // The key joins the returned names with a \x01 separator and appends the last-reply
            // time, so a change in who replied or when counts as a change.
            namesKey  = string.Join("\x01", names) + "|" + recentAt.ToString();

            // Example: 5 replies with names A, B and C gives "A, B, C +2 more"; with no names the
            // names part is empty.
            string namesStr = names.Count == 0
                ? ""
                : (count > names.Count
                    ? string.Join(", ", names) + $" +{count - names.Count} more"
                    : string.Join(", ", names));

            string countStr = count == 1 ? "1 reply" : $"{count} replies";
            string relStr   = ThreadCollapseService.FormatRelative(recentAt);
            // Each empty part is left out with its separator, e.g. no relative time yields "5
            // replies — A, B, C +2 more".
            if (namesStr.Length > 0 && relStr.Length > 0)
                text = $"{countStr} — {namesStr} · last {relStr}";
            else if (namesStr.Length > 0)
                text = countStr + " — " + namesStr;
            else if (relStr.Length > 0)
                text = countStr + " · last " + relStr;
            else
                text = countStr;
        }
        else
        {
            text = count == 1 ? "1 reply" : $"{count} replies";
        }

        // Skip re-render when nothing the user can see has changed since last tick.
        if (count == _lastCount && collapsed == _lastCollapsed
            && eligible == _lastEligible && namesKey == _lastNamesKey
            && recentAt == _lastRecentAt)
            return;

        // The change check rests on count, collapsed, eligible, namesKey and recentAt, not on the
        // text itself.
        _lastCount     = count;
        _lastCollapsed = collapsed;
        _lastEligible  = eligible;
        _lastNamesKey  = namesKey;
        _lastRecentAt  = recentAt;

        _label.Text = text;

        if (eligible)
        {
            _caret.Visibility = System.Windows.Visibility.Visible;
            // MenuRight for a collapsed thread, MenuDown for an expanded one; the tooltip names
            // the action a click will take.
            _caret.Kind       = collapsed
                ? MaterialDesignThemes.Wpf.PackIconKind.MenuRight
                : MaterialDesignThemes.Wpf.PackIconKind.MenuDown;
            _panel.ToolTip    = collapsed ? "Click to expand thread" : "Click to collapse thread";
        }
        else
        {
            _caret.Visibility = System.Windows.Visibility.Collapsed;
            _panel.ToolTip    = null;
        }

        Visibility = System.Windows.Visibility.Visible;
    }

    private void OnClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Uses the eligibility cached at the last render, so the click matches what the badge
        // shows.
        if (!_lastEligible) return; // below threshold — let it bubble to row click.
        if (string.IsNullOrEmpty(_messageHash)) return;
        App.Threads?.ToggleExpansion(_messageHash);
        // Marked handled only after a toggle, so the row under the badge does not also act on this
        // click.
        e.Handled = true;
    }

    private void HideIfShown()
    {
        // Zero means already hidden; after Bind the count is -1, so the first hide still runs.
        if (_lastCount == 0) return;
        Visibility     = System.Windows.Visibility.Collapsed;
        _lastCount     = 0;
        _lastCollapsed = false;
        _lastEligible  = false;
        _lastNamesKey  = "";
        _lastRecentAt  = 0;
    }

    private void HookRefreshTick()
    {
        // Registers once per load; Refresh then runs each second until Unloaded disposes the
        // registration.
        if (_refreshTick == null)
            _refreshTick = App.State.Ticks.Register(System.TimeSpan.FromSeconds(1), Refresh,
                                                    "ReplyBadgeControl.Refresh");
    }

    private void UnhookRefreshTick()
    {
        // Clearing the field lets the next Loaded register a fresh tick.
        _refreshTick?.Dispose();
        _refreshTick = null;
    }
}
