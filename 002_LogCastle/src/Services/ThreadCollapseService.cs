using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using LogCastle.Models;
using LogCastle.ViewModels;
using LogCastle.Views;

namespace LogCastle.Services;

/// <summary>
/// Hides replies once their parent thread accumulates at least
/// <see cref="LogCastleConfig.ThreadCollapseThreshold"/> second-level replies.
/// The child bubbles stay in memory and are only suppressed in the UI.
/// </summary>
public sealed class ThreadCollapseService
{
    private readonly AppState _state;
    private readonly SettingsService _settings;
    private IDisposable? _refreshTick;
    // Whether the last pass hid any card, so a pass after the feature is turned off shows them again.
    private bool _anyCollapsed;

    public ThreadCollapseService(AppState state, SettingsService settings)
    {
        _state = state;
        _settings = settings;
    }

    public void Start()
    {
        // Calling Start twice keeps the first registration, so the refresh tick is never
        // registered twice.
        if (_refreshTick == null)
        {
            _refreshTick = _state.Ticks.Register(
                TimeSpan.FromSeconds(1), RefreshAllTabs, "ThreadCollapseService.RefreshAllTabs");
        }
    }

    public void Stop()
    {
        _refreshTick?.Dispose();
        _refreshTick = null;
    }

    /// <summary>
    /// True when this parent's replies should currently be hidden in the main log.
    /// False when thread-collapse is disabled, the parent has fewer than threshold
    /// replies, or the user has expanded it.
    /// </summary>
    public bool IsCollapsed(string? parentHash)
    {
        if (string.IsNullOrEmpty(parentHash)) return false;
        if (!ShouldCollapse(parentHash, out _)) return false;
        return !IsExpanded(parentHash);
    }

    /// <summary>True when this parent has been manually expanded.</summary>
    public bool IsExpanded(string parentHash)
        => _state.ThreadCollapseExpanded.TryGetValue(parentHash, out bool v) && v;

    /// <summary>
    /// Toggle the expansion state of a parent thread and refresh every tab —
    /// a single parent's reply list may be present in multiple tabs and all of
    /// them need to flip together.
    /// </summary>
    public void ToggleExpansion(string parentHash)
    {
        if (string.IsNullOrEmpty(parentHash)) return;
        bool isExpanded = IsExpanded(parentHash);
        // A parent with no entry counts as not expanded, so the first toggle stores true.
        _state.ThreadCollapseExpanded[parentHash] = !isExpanded;
        RefreshAllTabs();
    }

    /// <summary>
    /// Walk RepliesByChildHash once and produce child → (parentHash, replierName)
    /// for every child whose parent thread has at least <paramref name="threshold"/>
    /// second-level replies. Snapshot is taken under per-list locks so a concurrent
    /// write doesn't trip "Collection was modified" mid-enumeration.
    /// </summary>
    private Dictionary<string, (string ParentHash, string ReplierName)> BuildChildToParentMap(int threshold)
    {
        var byChild = _state.RepliesByChildHash;
        var map = new Dictionary<string, (string, string)>(byChild.Count);
        foreach (var kv in byChild)
        {
            string childHash = kv.Key;
            List<RemoteReplyEntry> entries = kv.Value;
            RemoteReplyEntry? latest = null;
            lock (entries)
            {
                // Returning early from inside the lock still releases it; an empty reply list adds
                // nothing to the map.
                if (entries.Count == 0) continue;
                long latestTs = long.MinValue;
                // The newest entry decides which parent a child belongs to. When two entries share
                // a timestamp, the strict greater-than keeps the first one found.
                foreach (var e in entries) { if (e.CreatedAt > latestTs) { latestTs = e.CreatedAt; latest = e; } }
            }
            if (latest is null) continue;
            if (!_state.RepliesByParentHash.TryGetValue(latest.ParentHash, out var parentList)) continue;
            int count;
            // The threshold is checked against the parent's whole reply list, not against this
            // child's entries.
            lock (parentList) { count = parentList.Count; }
            if (count < threshold) continue;
            // The replier's name is taken from the newest entry. It must match the card's
            // UserName exactly, case included, before the card is hidden.
            map[childHash] = (latest.ParentHash, latest.PalaceName);
        }
        return map;
    }

    public void RefreshAllTabs()
    {
        var cfg = _settings.Config;
        bool collapseActive = cfg.SyncEnabled && cfg.ThreadCollapseEnabled;
        // No work to do if we're disabled and there's no lingering collapse state
        // or hidden card to clear. Keeps the 1-Hz tick nearly free for the default config.
        if (!collapseActive && !_anyCollapsed && _state.ThreadCollapseExpanded.IsEmpty) return;

        // Build the child→parent map once per pass instead of per card, per tab.
        var childToParent = collapseActive ? BuildChildToParentMap(cfg.ThreadCollapseThreshold) : new();

        TabManager? tm = ChatRenderer.TabManager;
        if (tm == null) return;
        _anyCollapsed = false;
        foreach (var kv in _state.CurrentTabs)
        {
            string tabId = kv.Key;
            UserControl? uc = tm.GetUserControl(tabId);
            if (uc == null) continue;
            // Find the listbox by name — generated ref fields live on the partial
            // class, not on the runtime type returned by tm.GetUserControl.
            var lb = uc.FindName("icChat0a") as ListBox;
            if (lb == null) continue;
            // Prefer the bound ItemsSource, with the Items fallback for safety.
            System.Collections.IEnumerable srcView =
                (lb.ItemsSource as ObservableCollection<object>) ?? (System.Collections.IEnumerable)lb.Items;
            foreach (var src in srcView)
            {
                if (src is not ChatCardData card) continue;
                string childHash = card.MessageHash;
                if (string.IsNullOrEmpty(childHash)) continue;

                // Cards start out Visible, so a card that no longer meets every condition is shown
                // again on the next pass.
                Visibility desired = Visibility.Visible;
                if (collapseActive
                    && childToParent.TryGetValue(childHash, out var parentInfo)
                    && string.Equals(parentInfo.ReplierName, card.UserName, StringComparison.Ordinal))
                {
                    // Collapsed state respects per-parent expansion: if the user has
                    // expanded this parent, leave the bubbles visible.
                    if (!IsExpanded(parentInfo.ParentHash))
                    {
                        desired = Visibility.Collapsed;
                        _anyCollapsed = true;
                    }
                }
                // Only a changed value is written, so the once-per-second pass does not rewrite
                // unchanged cards.
                if (card.ThreadVisibility != desired)
                    card.ThreadVisibility = desired;
            }
        }
    }

    /// <summary>
    /// True if a given top-level parent should enter the collapsed state. Consults
    /// both the enable flag and the per-thread reply count.
    /// </summary>
    public bool ShouldCollapse(string parentHash, out int replyCount)
    {
        replyCount = 0;
        var cfg = _settings.Config;
        if (!cfg.SyncEnabled || !cfg.ThreadCollapseEnabled) return false;
        if (string.IsNullOrEmpty(parentHash)) return false;

        if (!_state.RepliesByParentHash.TryGetValue(parentHash, out var replies))
            return false;
        // The count is read under the list's lock, the same lock the map builder uses.
        lock (replies) { replyCount = replies.Count; }
        return replyCount >= cfg.ThreadCollapseThreshold;
    }

    /// <summary>
    /// Recent-first list of distinct replier display names for the parent's
    /// reply list.
    /// </summary>
    public List<string> GetRecentReplierNames(string parentHash, int max)
    {
        if (string.IsNullOrEmpty(parentHash) || max <= 0) return new List<string>();
        if (!_state.RepliesByParentHash.TryGetValue(parentHash, out var replies)) return new List<string>();

        RepliesToParentEntry[] snapshot;
        lock (replies) { snapshot = replies.ToArray(); }

        // Names are de-duplicated ignoring case. Because the list is ordered newest first, the
        // kept spelling comes from the most recent reply.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        var ordered = snapshot.OrderByDescending(e => e.CreatedAt);
        List<string> result = new(max);
        foreach (var e in ordered)
        {
            if (string.IsNullOrEmpty(e.PalaceName)) continue;
            if (seen.Add(e.PalaceName))
            {
                result.Add(e.PalaceName);
                // The loop stops as soon as max distinct names are collected, so older replies are
                // not scanned.
                if (result.Count >= max) break;
            }
        }
        return result;
    }

    /// <summary>
    /// Most-recent reply Unix timestamp for the parent. Returns 0 when no replies.
    /// </summary>
    public long GetMostRecentReplyAt(string parentHash)
    {
        if (string.IsNullOrEmpty(parentHash)) return 0;
        if (!_state.RepliesByParentHash.TryGetValue(parentHash, out var replies)) return 0;
        lock (replies)
        {
            // Starting from 0 means timestamps at or below zero are never returned. The result
            // then stays 0, which FormatRelative turns into an empty string.
            long latest = 0;
            foreach (var e in replies) if (e.CreatedAt > latest) latest = e.CreatedAt;
            return latest;
        }
    }

    /// <summary>
    /// Compact relative-time string for a last-reply timestamp.
    /// </summary>
    public static string FormatRelative(long unixSeconds)
    {
        if (unixSeconds <= 0) return "";
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        long diff = now - unixSeconds;
        // Timestamps in the future are clamped to zero and show as "just now".
        if (diff < 0) diff = 0;
        if (diff < 60L) return "just now";
        // Integer division truncates. For example, 3599 s gives "59 m ago", 90000 s gives "1 d
        // ago", and 1300000 s gives "2 w ago".
        if (diff < 3600L) return $"{diff / 60} m ago";
        if (diff < 86400L) return $"{diff / 3600} h ago";
        if (diff < 7L * 86400L) return $"{diff / 86400} d ago";
        return $"{diff / (7L * 86400L)} w ago";
    }
}
