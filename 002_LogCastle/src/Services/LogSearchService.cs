using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using LogCastle.Helpers;
using LogCastle.Models;
using LogCastle.ViewModels;
using LogCastle.Views;

namespace LogCastle.Services;

/// <summary>
/// Finds text in the open tab's log file and jumps to the card that shows a found line; also
/// jumps to the DM (whisper) pane. Ctrl+F opens the search drawer, Esc closes it, Ctrl+D jumps
/// to the DMs.
/// </summary>
public sealed partial class LogSearchService
{
    private static readonly (string Tab, string List, string Rtb)[] s_panes =
    {
        ("tabChat0a", "icChat0a", "MainMessage0a"),
        ("tabWhisper0b", "icWhisper0b", "MainMessage0b"),
        ("tabAdmin0c", "icAdmin0c", "MainMessage0c"),
    };

    private readonly AppState _state;
    private readonly MainWindow _window;

    public LogSearchService(AppState state, MainWindow window)
    {
        _state = state;
        _window = window;
        window.PreviewKeyDown += OnPreviewKeyDown;
    }

    public void Open()
    {
        _window.SearchDrawer.Visibility = Visibility.Visible;
        _window.txtSearch.Focus();
        _window.txtSearch.SelectAll();
    }

    public void Close() => _window.SearchDrawer.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Searches the selected tab's log file, case-insensitively. The path is read on the UI
    /// thread and the file off it, so a large log does not freeze the window.
    /// </summary>
    public Task<List<LogSearchHit>> SearchAsync(string query)
    {
        var uid = _window.GetTabManager()?.SelectedUid;
        if (string.IsNullOrWhiteSpace(query) || uid == null || !_state.CurrentTabs.TryGetValue(uid, out var tab))
            return Task.FromResult(new List<LogSearchHit>());
        var path = tab.LogPath;
        return Task.Run(() => SearchFile(path, query));
    }

    /// <summary>
    /// Selects the pane that shows the hit's line and scrolls its card into view. False when the
    /// line is no longer shown in the tab (for example, older than the loaded history).
    /// </summary>
    public bool JumpTo(LogSearchHit hit)
    {
        if (SelectedView() is not { } uc) return false;
        var msg = LogParser.Parse(hit.Line);
        var needle = !string.IsNullOrEmpty(msg?.Body) ? msg.Body : hit.Line.Trim();
        foreach (var (tabName, listName, rtbName) in s_panes)
        {
            if (uc.FindName(listName) is ListBox lb)
            {
                foreach (var item in lb.Items)
                {
                    bool match = item is ChatCardData c && msg != null
                        ? c.MessageHash == msg.MessageHash
                        : TextOf(item).Contains(needle, StringComparison.OrdinalIgnoreCase);
                    if (!match) continue;
                    SelectPane(uc, tabName);
                    lb.SelectedItem = item;
                    lb.ScrollIntoView(item);
                    return true;
                }
            }
            if (uc.FindName(rtbName) is RichTextBox rtb)
            {
                foreach (var block in rtb.Document.Blocks)
                {
                    if (!TextOf(block).Contains(needle, StringComparison.OrdinalIgnoreCase)) continue;
                    SelectPane(uc, tabName);
                    block.BringIntoView();
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>Shows the DM (whisper) pane of the open tab at its newest message.</summary>
    public bool JumpToDm()
    {
        if (SelectedView() is not { } uc) return false;
        SelectPane(uc, "tabWhisper0b");
        // The pane becomes visible only after layout, so the scroll waits for it.
        _window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
        {
            ScrollHelper.GetPaneScrollViewer(uc, "svWhisper0b")?.ScrollToBottom();
            if (uc.FindName("MainMessage0b") is RichTextBox rtb && rtb.IsVisible) rtb.ScrollToEnd();
        }));
        return true;
    }

    private UserControl? SelectedView()
    {
        var tm = _window.GetTabManager();
        return tm?.SelectedUid is { } uid ? tm.GetUserControl(uid) : null;
    }

    private static void SelectPane(UserControl uc, string tabName)
    {
        if (uc.FindName(tabName) is TabItem ti) ti.IsSelected = true;
    }

    private static string TextOf(object item) => item switch
    {
        string s => s,
        WhisperCardData w => w.CopyText,
        AdminCardData a => a.CopyText,
        TextBlock tb => tb.Text,
        RichTextBox rtb => new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd).Text,
        TextElement te => new TextRange(te.ContentStart, te.ContentEnd).Text
            + (te is BlockUIContainer { Child: { } child } ? TextOf(child) : ""),
        DependencyObject d => string.Concat(LogicalTreeHelper.GetChildren(d).OfType<object>().Select(TextOf)),
        _ => "",
    };

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        if (ctrl && e.Key == Key.F) { Open(); e.Handled = true; }
        else if (ctrl && e.Key == Key.D) { e.Handled = JumpToDm(); }
        else if (e.Key == Key.Escape && _window.SearchDrawer.IsVisible) { Close(); e.Handled = true; }
    }
}
