using System.Collections.Concurrent;
using System.IO;
using System.Text;
using LogCastle.Services;

namespace LogCastle.Views;

public partial class MainWindow
{
    /// <summary>Lines of a log's history shown when its tab opens.</summary>
    private const int HistoryLines = 500;

    /// <summary>Most lines taken from a tail per pump tick, so a burst cannot stall the UI.</summary>
    private const int LinesPerTick = 500;

    // Bounds of the caches that PruneLogCache trims.
    private const int MaxCachedMessages = 20000;
    private const int MaxCachedGifs = 200;

    /// <summary>Message hashes in the order they were first stored, so pruning drops the oldest.</summary>
    private readonly ConcurrentQueue<string> _messageOrder = new();

    /// <summary>
    /// Tails <paramref name="newPath"/> for the tab <paramref name="uid"/>, replacing any earlier
    /// tail of that tab. The history is replayed with the tab marked as loading.
    /// </summary>
    public void RestartLogTailing(string uid, string newPath)
    {
        StopLogTailing(uid);

        var tail = new LogTailService(newPath);
        _tailServices[uid] = tail;
        _lineBuffers[uid] = new StringBuilder();
        // An empty or missing file has no history; its first lines are live ones.
        _state.TabLoadingState[uid] = File.Exists(newPath) && new FileInfo(newPath).Length > 0;
        tail.Start(HistoryLines);
        // The pump runs on the UI thread, where ChatRenderer has to run.
        _tickSubscriptions[uid] = _state.Ticks.Register(
            TimeSpan.FromMilliseconds(100), () => PumpTail(uid, tail), "MainWindow.Tail");
    }

    public void StopLogTailing(string uid)
    {
        if (_tickSubscriptions.TryRemove(uid, out var tick)) tick.Dispose();
        if (_tailServices.TryRemove(uid, out var tail)) tail.Dispose();
        _lineBuffers.TryRemove(uid, out _);
        _state.TabLoadingState.TryRemove(uid, out _);
    }

    /// <summary>
    /// Renders what the tail has read since the last tick. A message's text may run over several
    /// lines, so a message stays in the tab's line buffer until the next timestamped line arrives
    /// or a tick brings nothing new; the writer puts a whole message in the file at once.
    /// </summary>
    private void PumpTail(string uid, LogTailService tail)
    {
        if (!_lineBuffers.TryGetValue(uid, out var buffer)) return;
        var lines = tail.DrainLines(LinesPerTick);
        foreach (var line in lines)
        {
            if (LogParser.StartsMessage(line)) FlushMessage(uid, buffer);
            // A line without a timestamp continues the buffered message; with no message
            // buffered it is not part of any message and is dropped.
            else if (buffer.Length == 0) continue;
            else buffer.Append('\n');
            buffer.Append(line);
        }
        if (lines.Count > 0 || buffer.Length == 0) return;

        FlushMessage(uid, buffer);
        // The history arrives in one go, so the first quiet tick after it came ends the replay.
        // The replay left the panes unscrolled, so at its end each one moves to its newest line.
        if (_state.TabLoadingState.TryGetValue(uid, out var wasLoading) && wasLoading && _tabManager.GetUserControl(uid) is { } uc)
            foreach (var pane in new[] { "svChat0a", "svWhisper0b", "svAdmin0c" }) LogCastle.Helpers.ScrollHelper.GetPaneScrollViewer(uc, pane)?.ScrollToBottom();
        _state.TabLoadingState[uid] = false;
    }

    private void FlushMessage(string uid, StringBuilder buffer)
    {
        if (buffer.Length == 0) return;
        var msg = LogParser.Parse(buffer.ToString());
        buffer.Clear();
        if (msg == null) return;
        if (_state.MessagesByHash.TryAdd(msg.MessageHash, msg)) _messageOrder.Enqueue(msg.MessageHash);
        ChatRenderer.RenderMessage(this, uid, msg);
    }

    /// <summary>Keeps the message and GIF caches bounded; runs every minute.</summary>
    private void PruneLogCache()
    {
        while (_state.MessagesByHash.Count > MaxCachedMessages && _messageOrder.TryDequeue(out var hash))
            _state.MessagesByHash.TryRemove(hash, out _);
        // GIF bytes are only read while a message is built, so which entries go does not matter.
        foreach (var url in _state.GifBytesCache.Keys.Skip(MaxCachedGifs))
            _state.GifBytesCache.TryRemove(url, out _);
    }
}
