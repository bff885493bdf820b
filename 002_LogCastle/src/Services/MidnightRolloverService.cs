using LogCastle.Helpers;

namespace LogCastle.Services;

/// <summary>
/// The chat client starts a new log file each day. When the local date changes, every open tab
/// whose log is a dated file is pointed at the new day's file through the callback (uid, new
/// path); the callback swaps the path and restarts the tail.
/// </summary>
public sealed class MidnightRolloverService
{
    private readonly AppState _state;
    private readonly Action<string, string> _onRollover;
    private DateTime _today;

    public MidnightRolloverService(AppState state, Action<string, string> onRollover)
    {
        _state = state;
        _onRollover = onRollover;
        _today = state.TimeProvider.GetLocalNow().Date;
        // A tick runs on the UI thread, which the callback needs; once a second keeps the switch
        // within a second of midnight. The service lives as long as the window, so the
        // subscription is never disposed.
        state.Ticks.Register(TimeSpan.FromSeconds(1), CheckDate, "MidnightRollover");
    }

    private void CheckDate()
    {
        var today = _state.TimeProvider.GetLocalNow().Date;
        if (today == _today) return;
        _today = today;
        // A snapshot, because the callback changes the tabs' paths.
        foreach (var (uid, tab) in _state.CurrentTabs.ToArray())
        {
            var newPath = LogPathHelper.PathForDate(tab.LogPath, today);
            if (newPath != null && newPath != tab.LogPath) _onRollover(uid, newPath);
        }
    }
}
