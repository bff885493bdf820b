/*
 * Shows the reactions on one message as a row of pills, one per distinct emoji in first-seen
 * order. Each pill has a count and a tooltip listing who reacted. The row hides itself when sync
 * or reactions are turned off, when no message is bound, or when nothing is stored for the
 * message. Data comes from the shared App.State.ReactionsByMessage map: Refresh copies the
 * message's list under that list's lock and then rebuilds every pill. Refresh runs on Bind, again
 * three seconds after Bind, on a one-second tick while the control is loaded, and after the user's
 * own reaction succeeds. A pill click sends the reaction through App.Sync, rewrites the local list
 * to match the result, and keeps the chat list pinned to the bottom if it already was.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LogCastle.Helpers;
using LogCastle.Services;
using WmButton = System.Windows.Controls.Button;
using WmCursors = System.Windows.Input.Cursors;
using WmFontWeights = System.Windows.FontWeights;
using WmPanel = System.Windows.Controls.Panel;
using WmStackPanel = System.Windows.Controls.StackPanel;

namespace LogCastle.Views;

/// <summary>
/// Inline reaction row rendered under a message.
/// Renders pills of reaction counts; clicking a pill toggles your own reaction.
/// Each pill's tooltip lists who reacted.
/// </summary>
public sealed class ReactionsRowControl : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Cleared and refilled on every refresh.
    /// </summary>
    private readonly WmStackPanel _pillPanel;
    /// <summary>
    /// Non-null only between Loaded and Unloaded.
    /// </summary>
    private IDisposable? _refreshTick;
    /// <summary>
    /// An empty string means unbound; Refresh then hides the row and the tick skips its work.
    /// </summary>
    private string _messageHash = "";
    private string _serverName = "";

    public ReactionsRowControl()
    {
        _pillPanel = new WmStackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 2),
        };
        Content = _pillPanel;
        Visibility = Visibility.Collapsed;

        // Polling runs only while the row is in the tree, so removed rows stop refreshing.
        Loaded += (_, _) => HookRefreshTick();
        Unloaded += (_, _) => UnhookRefreshTick();
    }

    /// <summary>
    /// Binds the row to a message, refreshes it now and once more a few
    /// seconds later if the row is still bound to the same message.
    /// </summary>
    public void Bind(string messageHash, string serverName)
    {
        // Null is stored as an empty string so later emptiness checks and comparisons stay valid.
        _messageHash = messageHash ?? "";
        _serverName = serverName ?? "";
        Refresh();
        // If the row is rebound to another message within the three seconds, the hash no longer
        // matches and the delayed refresh is dropped. The refresh itself is marshalled back to the
        // dispatcher because it touches UI elements.
        var hashAtSchedule = _messageHash;
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(3));
            await Dispatcher.InvokeAsync(() =>
            {
                if (_messageHash == hashAtSchedule) Refresh();
            });
        });
    }

    public void Refresh()
    {
        var cfg = App.Settings.Config;
        // Both settings must be on for anything to show.
        if (!(cfg.SyncEnabled && cfg.ReactionsEnabled) || string.IsNullOrEmpty(_messageHash))
        {
            Visibility = Visibility.Collapsed;
            return;
        }

        List<RemoteReactionEntry> snapshot;
        if (App.State.ReactionsByMessage.TryGetValue(_messageHash, out var list))
        {
            // This is the same list object that SendReactionAsync locks while changing it; copying
            // it lets the pills be built outside the lock.
            lock (list)
            {
                snapshot = new List<RemoteReactionEntry>(list);
            }
        }
        else
        {
            snapshot = new List<RemoteReactionEntry>();
        }

        // For example, an empty list after the last reaction is removed hides the row.
        if (snapshot.Count == 0)
        {
            Visibility = Visibility.Collapsed;
            return;
        }

        Visibility = Visibility.Visible;
        BuildPills(snapshot);
    }

    private void BuildPills(List<RemoteReactionEntry> snapshot)
    {
        _pillPanel.Children.Clear();

        // The dictionary groups entries by exact emoji, and the order list keeps the first-seen
        // order. Example: smile by A, heart by B, smile by C gives a smile pill with 2 and then a
        // heart pill with 1.
        var groups = new Dictionary<string, List<RemoteReactionEntry>>(StringComparer.Ordinal);
        var order = new List<string>();
        foreach (var e in snapshot)
        {
            if (!groups.TryGetValue(e.Emoji, out var bucket))
            {
                bucket = new List<RemoteReactionEntry>();
                groups[e.Emoji] = bucket;
                order.Add(e.Emoji);
            }
            bucket.Add(e);
        }

        var myName = App.State.Username ?? "";
        foreach (var emoji in order)
        {
            var entries = groups[emoji];
            // Decides whether the pill is highlighted as the user's own, by exact name match.
            var iReacted = entries.Any(e => string.Equals(e.PalaceName, myName, StringComparison.Ordinal));
            _pillPanel.Children.Add(BuildPill(emoji, entries, iReacted));
        }
    }

    private FrameworkElement BuildPill(string emoji, List<RemoteReactionEntry> entries, bool iReacted)
    {
        // The tooltip joins the names of everyone who used this emoji.
        var pill = new WmButton
        {
            Style = null,
            Padding = new Thickness(6, 2, 6, 2),
            Margin = new Thickness(0, 0, 4, 0),
            BorderThickness = new Thickness(1),
            Cursor = WmCursors.Hand,
            ToolTip = string.Join(", ", entries.Select(e => e.PalaceName)),
        };

        if (iReacted)
        {
            pill.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "MaterialDesign.Brush.Primary.Light");
            pill.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "MaterialDesign.Brush.Primary");
        }
        else
        {
            pill.Background = Brushes.Transparent;
            pill.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "MaterialDesignDivider");
        }

        var inner = new WmStackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // With no service or no image, the pill shows only its count.
        var img = App.Emoticons?.CreatePickerImage(emoji, 14);
        if (img != null)
        {
            inner.Children.Add(img);
        }

        var count = new TextBlock
        {
            Text = entries.Count.ToString(),
            FontSize = 11,
            FontWeight = WmFontWeights.Medium,
            Margin = new Thickness(4, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        count.SetResourceReference(TextBlock.ForegroundProperty, "MaterialDesignBody");
        inner.Children.Add(count);

        pill.Content = inner;
        // The click toggles the reaction; whether it was added or removed comes from the sync
        // result.
        pill.Click += async (_, _) => await SendReactionAsync(emoji);
        return pill;
    }

    public async Task SendReactionAsync(string emoji)
    {
        // An unbound row ignores clicks silently.
        if (string.IsNullOrEmpty(_messageHash) || string.IsNullOrEmpty(_serverName))
        {
            return;
        }

        if (!App.Identity.HasIdentity)
        {
            return;
        }

        // Checked before the send, because the refresh that follows can make this row taller and
        // push the list off its bottom position.
        var stickyScroll = TryFindStickyScrollViewer();

        try
        {
            var result = await App.Sync.ReactAsync(_messageHash, _serverName, emoji);
            // On failure the local state is left unchanged.
            if (!result.Ok) return;

            var myName = App.State.Username ?? "";
            // With no stored list, this creates one holding the new entry, or an empty list if the
            // reaction was removed. Otherwise, under the list's lock, it drops every own entry for
            // this emoji and re-adds one if the reaction was added, so the user has at most one
            // entry per emoji.
            App.State.ReactionsByMessage.AddOrUpdate(
                _messageHash,
                _ => result.Added
                    ? new List<RemoteReactionEntry> { new RemoteReactionEntry(emoji, myName, DateTimeOffset.UtcNow.ToUnixTimeSeconds()) }
                    : new List<RemoteReactionEntry>(),
                (_, existing) =>
                {
                    lock (existing)
                    {
                        // Walking backwards keeps RemoveAt from shifting entries that have not
                        // been checked yet.
                        for (var i = existing.Count - 1; i >= 0; i--)
                        {
                            if (existing[i].PalaceName == myName && existing[i].Emoji == emoji)
                            {
                                existing.RemoveAt(i);
                            }
                        }
                        if (result.Added)
                        {
                            existing.Add(new RemoteReactionEntry(emoji, myName, DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
                        }
                    }
                    return existing;
                });
            Dispatcher.BeginInvoke(new Action(Refresh));
            if (stickyScroll != null)
            {
                // Loaded priority is lower than the Normal priority of the queued Refresh and runs
                // after layout, so the scroll sees the row at its new height.
                Dispatcher.BeginInvoke(new Action(() => stickyScroll.ScrollToBottom()),
                    DispatcherPriority.Loaded);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Walks up to the containing ListBox and returns its ScrollViewer only
    /// when this row's item sits at the bottom AND the viewer is pinned
    /// there. A user scrolled up to read history must not be interrupted by a
    /// react, so we skip the snap in that case.
    /// </summary>
    private ScrollViewer? TryFindStickyScrollViewer()
    {
        System.Windows.DependencyObject? cur = this;
        // Climbs the visual tree until it reaches the ListBoxItem that contains this row, or runs
        // out of parents.
        while (cur != null && cur is not ListBoxItem)
        {
            cur = VisualTreeHelper.GetParent(cur);
        }
        if (cur is not ListBoxItem item) return null;

        if (ItemsControl.ItemsControlFromItemContainer(item) is not ListBox lb) return null;

        var idx = lb.ItemContainerGenerator.IndexFromContainer(item);
        // Only the last item counts; IndexFromContainer returns -1 for an unknown container.
        if (idx < 0 || idx != lb.Items.Count - 1) return null;

        var viewer = ScrollHelper.FindScrollViewer(lb);
        if (viewer == null) return null;
        if (!ScrollHelper.IsAtBottom(viewer, 4)) return null;

        return viewer;
    }

    private void HookRefreshTick()
    {
        if (_refreshTick == null)
        {
            // A one-second poll picks up reactions that arrive from others.
            _refreshTick = App.State.Ticks.Register(TimeSpan.FromSeconds(1), () =>
            {
                if (string.IsNullOrEmpty(_messageHash)) return;
                Refresh();
            }, "ReactionsRow.Refresh");
        }
    }

    private void UnhookRefreshTick()
    {
        _refreshTick?.Dispose();
        // Cleared after disposal so the next Loaded registers a new tick.
        _refreshTick = null;
    }
}
