using System.IO;
using System.Windows.Controls;
using System.Windows.Threading;
using LogCastle.Helpers;
using LogCastle.Rendering;

namespace LogCastle.Views;

public partial class MainWindow
{
    private void OnTabAdded(string uid)
    {
        var uc = _tabManager.GetUserControl(uid);
        // The tab's buttons and background are in place before its history starts to arrive.
        if (uc != null) GetTabWiringService().WireTab(uid, uc);
        BackgroundService.ApplyToAllTabs(_state, _tabManager.GetUserControl);
        if (_state.CurrentTabs.TryGetValue(uid, out var tab)) RestartLogTailing(uid, tab.LogPath);
        RefreshEmptyState();
    }

    private void OnTabRemoved(string uid)
    {
        StopLogTailing(uid);
        RefreshEmptyState();
    }

    private void OnTabSelected(string uid)
    {
        // Bringing a tab to the front with its whisper pane showing reads its whispers.
        if (_tabManager.GetUserControl(uid) is { } uc
            && (uc.FindName("tabLog0") as TabControl)?.SelectedItem is TabItem { Name: "tabWhisper0b" })
            ChatRenderer.ClearBadge(uc, "badgeWhisper0b");
    }

    /// <summary>
    /// Reopens the tabs of the last session. The chat client writes a new log each day, so a saved
    /// tab opens today's log of its server, and only when that log exists.
    /// </summary>
    private async void LoadSavedTabsAsync()
    {
        var saved = _settings.Config.SavedTabs.ToList();
        var today = _state.TimeProvider.GetLocalNow().DateTime;
        // The file checks run off the UI thread, because a slow or absent drive would stall the window.
        var open = await Task.Run(() => saved
            .Select(t => (t.ServerName, Path: LogPathHelper.PathForDate(t.LogFilePath, today) ?? t.LogFilePath))
            .Where(t => File.Exists(t.Path))
            .ToList());
        foreach (var (serverName, path) in open)
            _tabManager.AddTab(serverName, path);
    }

    /// <summary>
    /// Runs the scrolls to the bottom that were queued for the newly selected tab while it was in
    /// the background (keys "uid:elementName").
    /// </summary>
    private void OnServerTabSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes inside a tab (its panes and lists) bubble up to here as well.
        if (!ReferenceEquals(e.OriginalSource, sender)) return;
        if (_tabManager?.SelectedUid is not { } uid || _tabManager.GetUserControl(uid) is not { } uc) return;
        var prefix = uid + ":";
        // The tab is laid out only after the selection has changed, so the scrolls wait for it.
        Dispatcher.InvokeAsync(() =>
        {
            foreach (var key in _state.PendingScrollToBottom.Keys)
            {
                if (!key.StartsWith(prefix, StringComparison.Ordinal)) continue;
                if (!_state.PendingScrollToBottom.TryRemove(key, out var pending) || !pending) continue;
                var name = key[prefix.Length..];
                if (uc.FindName(name) is RichTextBox rtb) rtb.ScrollToEnd();
                else ScrollHelper.GetPaneScrollViewer(uc, name)?.ScrollToBottom();
            }
        }, DispatcherPriority.Loaded);
    }

    /// <summary>Drops burst and enter records that the burst window has left behind.</summary>
    private void SweepStaleBurstState()
    {
        var now = _state.TimeProvider.GetUtcNow().UtcDateTime;
        bool Stale(DateTime time) => (now - time).TotalSeconds > ChatRenderer.BurstWindowSeconds;
        foreach (var (key, value) in _state.BurstState)
        {
            if (value switch { BurstState b => Stale(b.LastTime), BurstPending p => Stale(p.LastTime), _ => true })
                _state.BurstState.TryRemove(key, out _);
        }
        foreach (var (key, time) in _state.LastEnterEvent)
        {
            if (!Stale(time)) continue;
            _state.LastEnterEvent.TryRemove(key, out _);
            _state.LastEnterPill.TryRemove(key, out _);
        }
    }

    // Called by FontOptionsDialog after it saved the pane's font.
    public void ApplyChatFontSettings() => ChatRenderer.UpdateAllChatFontSize(_settings.Config.ChatFontSize);

    public void ApplyWhisperFontSettings() => ChatRenderer.UpdateAllWhisperFontSize(_settings.Config.WhisperFontSize);

    public void ApplyAdminFontSettings() => ChatRenderer.UpdateAllAdminFontSize(_settings.Config.AdminFontSize);
}
