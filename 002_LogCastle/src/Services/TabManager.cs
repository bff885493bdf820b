using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using LogCastle.Views;
using MaterialDesignThemes.Wpf;

namespace LogCastle.Services;

/// <summary>
/// Owns the server tabs: for each one a header button in the window's header strip and a TabItem
/// in the server TabControl whose content is the tab's <see cref="ServerTabView"/>. The TabItem's
/// Header is the server name, because WindowPinService reads the active server from it. Open tabs
/// are kept in the settings so they reopen at the next start.
/// </summary>
public sealed class TabManager
{
    private sealed record Tab(TabItem Item, Button HeaderButton, Ellipse Dot, ServerTabView View);

    private readonly TabControl _tabControl;
    private readonly StackPanel _tabHeaderPanel;
    private readonly AppState _state;
    private readonly Dictionary<string, Tab> _tabs = new();

    public event Action<string>? TabAdded;
    public event Action<string>? TabRemoved;
    public event Action<string>? TabSelected;

    public TabManager(TabControl tabControl, StackPanel tabHeaderPanel, AppState state)
    {
        _tabControl = tabControl;
        _tabHeaderPanel = tabHeaderPanel;
        _state = state;
        _tabControl.SelectionChanged += OnSelectionChanged;
    }

    public string? SelectedUid => (_tabControl.SelectedItem as TabItem)?.Tag as string;

    public UserControl? GetUserControl(string uid) => _tabs.TryGetValue(uid, out var tab) ? tab.View : null;

    /// <summary>The dot on the tab's header button that mirrors the tab's whisper badge.</summary>
    internal Ellipse? GetHeaderDot(string uid) => _tabs.TryGetValue(uid, out var tab) ? tab.Dot : null;

    public void AddTab(string serverName, string logFilePath)
    {
        // A log that is already open only brings its tab to the front, so it is never tailed twice.
        if (_state.LogPathToUidMapping.TryGetValue(logFilePath, out var openUid) && _tabs.ContainsKey(openUid))
        {
            Select(openUid);
            return;
        }

        var uid = Guid.NewGuid().ToString("N");
        var view = new ServerTabView();
        var item = new TabItem { Header = serverName, Content = view, Tag = uid };
        var (button, dot) = BuildHeaderButton(uid, serverName);
        _tabs[uid] = new Tab(item, button, dot, view);

        _state.CurrentTabs[uid] = new TabState { Uid = uid, Header = serverName, LogPath = logFilePath };
        _state.LogPathToUidMapping[logFilePath] = uid;

        var saved = App.Settings.Config.SavedTabs;
        if (!saved.Any(t => string.Equals(t.ServerName, serverName, StringComparison.OrdinalIgnoreCase)))
        {
            saved.Add(new SavedTab { ServerName = serverName, LogFilePath = logFilePath });
            App.Settings.Save();
        }

        _tabHeaderPanel.Children.Add(button);
        _tabControl.Items.Add(item);
        TabAdded?.Invoke(uid);
        Select(uid);
    }

    public void RemoveTab(string uid)
    {
        if (!_tabs.Remove(uid, out var tab)) return;
        _tabHeaderPanel.Children.Remove(tab.HeaderButton);
        _tabControl.Items.Remove(tab.Item);

        if (_state.CurrentTabs.TryRemove(uid, out var ts))
        {
            _state.LogPathToUidMapping.TryRemove(ts.LogPath, out _);
            // The saved entry is matched by server name, because the midnight rollover moves the
            // tab to a new log path without saving it.
            App.Settings.Config.SavedTabs.RemoveAll(t => string.Equals(t.ServerName, ts.Header, StringComparison.OrdinalIgnoreCase));
            App.Settings.Save();
        }
        TabRemoved?.Invoke(uid);

        if (_tabControl.SelectedItem == null && _tabControl.Items.Count > 0)
            _tabControl.SelectedIndex = 0;
    }

    public void Select(string uid)
    {
        if (_tabs.TryGetValue(uid, out var tab)) _tabControl.SelectedItem = tab.Item;
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes of the lists and tabs inside a tab bubble up to here; only the server
        // TabControl's own change selects a server.
        if (!ReferenceEquals(e.OriginalSource, _tabControl)) return;
        var selected = SelectedUid;
        foreach (var (uid, tab) in _tabs)
            tab.HeaderButton.Opacity = uid == selected ? 1.0 : 0.6;
        if (selected != null) TabSelected?.Invoke(selected);
    }

    private (Button Button, Ellipse Dot) BuildHeaderButton(string uid, string serverName)
    {
        var dot = new Ellipse
        {
            Width = 7,
            Height = 7,
            Margin = new Thickness(6, 0, 0, 0),
            Fill = Brushes.OrangeRed,
            Opacity = 0,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var close = new Button
        {
            Content = new PackIcon { Kind = PackIconKind.Close, Width = 12, Height = 12 },
            ToolTip = "Close tab",
            Padding = new Thickness(2),
            Margin = new Thickness(6, 0, 0, 0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        close.SetResourceReference(Control.ForegroundProperty, "MaterialDesignBody");
        // The inner button handles its own click, so closing never also selects the tab.
        close.Click += (_, e) => { e.Handled = true; RemoveTab(uid); };

        var label = new TextBlock { Text = serverName, VerticalAlignment = VerticalAlignment.Center };
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(label);
        row.Children.Add(dot);
        row.Children.Add(close);

        var button = new Button
        {
            Content = row,
            Tag = uid,
            ToolTip = serverName,
            Padding = new Thickness(10, 4, 6, 4),
            Margin = new Thickness(0, 0, 4, 0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
        };
        button.SetResourceReference(Control.ForegroundProperty, "MaterialDesignBody");
        button.Click += (_, _) => Select(uid);
        return (button, dot);
    }
}
