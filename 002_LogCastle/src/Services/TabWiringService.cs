using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using LogCastle.Helpers;
using LogCastle.Views;

namespace LogCastle.Services;

/// <summary>
/// Wires the header buttons of each server tab (settings, pin, refresh, jump, pop-out, language,
/// dual log) and gives each tab its own pastel colour.
/// </summary>
public sealed class TabWiringService
{
    // The light colour zones are the pastel tints of the theme's two colours.
    private static readonly string[] s_pastelModes = ["PrimaryLight", "SecondaryLight", "Light"];

    private readonly AppState _state;
    private readonly SettingsService _settings;
    private readonly Dictionary<string, UserControl> _tabs = new();
    private bool _pinned = true;

    public TabWiringService(AppState state, SettingsService settings)
    {
        _state = state;
        _settings = settings;
    }

    private static MainWindow MainWin => (MainWindow)Application.Current.MainWindow;

    public void WireTab(string uid, UserControl uc)
    {
        _tabs[uid] = uc;
        TabColoring.Apply(uc, s_pastelModes[Random.Shared.Next(s_pastelModes.Length)]);
        // Replies are kept per server, as the cards' server name.
        if (uc.FindName("pendingReplyBanner") is PendingReplyBanner banner && _state.CurrentTabs.TryGetValue(uid, out var tab))
            banner.Bind(tab.Header);

        if (uc.FindName("btnTabSettings") is Button settings)
            settings.Click += (_, _) => FontOptionsDialog.Show(MainWin, _settings, ActiveFontTarget(uc));
        if (uc.FindName("btnTabPin") is ToggleButton pin)
        {
            pin.IsChecked = _pinned;
            pin.Click += (_, _) => SetPinned(pin.IsChecked == true);
        }
        if (uc.FindName("btnTabRefresh") is Button refresh)
            refresh.Click += (_, _) => Reload(uid, uc);
        if (uc.FindName("btnTabJump") is Button jump)
            jump.Click += (_, _) => MainWin.GetLogSearch().JumpToDm();
        if (uc.FindName("btnTabPopOut") is Button popOut)
            popOut.Click += (_, _) => PopOut(uid);
        if (uc.FindName("btnTabLanguage") is ToggleButton language)
        {
            language.IsChecked = _settings.Config.TranslationEnabled;
            // The composer raises EnabledChanged, and RefreshComposerCheckedState then updates
            // every tab's button, this one included.
            language.Click += (_, _) => MainWin.SetTranslationComposerEnabled(language.IsChecked == true);
        }
        if (uc.FindName("btnTabDual") is ToggleButton dual)
            dual.Click += (_, _) => ToggleDual(uc, dual.IsChecked == true);
    }

    /// <summary>Sets every tab's language button from translation's master switch.</summary>
    public void RefreshComposerCheckedState()
    {
        foreach (var uc in OpenTabs())
        {
            if (uc.FindName("btnTabLanguage") is ToggleButton language)
                language.IsChecked = _settings.Config.TranslationEnabled;
        }
    }

    /// <summary>Adds a card naming today's date to the chat pane, where a new day's log begins.</summary>
    public void InjectDateHeader(UserControl uc)
    {
        if (uc.FindName("icChat0a") is not ListBox list) return;
        var text = new TextBlock
        {
            Text = _state.TimeProvider.GetLocalNow().DateTime.ToString("dddd, MMMM d, yyyy"),
            FontWeight = FontWeights.SemiBold,
            FontSize = 12,
        };
        text.SetResourceReference(TextBlock.ForegroundProperty, "MaterialDesignBody");
        var header = new Border
        {
            Child = text,
            HorizontalAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(12, 3, 12, 3),
            Margin = new Thickness(0, 8, 0, 8),
            CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(Color.FromArgb(0x22, 0x80, 0x80, 0x80)),
        };
        if (list.ItemsSource is IList items) items.Add(header);
        else list.Items.Add(header);
    }

    // The tab manager keeps the open tabs in the app state; a closed tab's entry is dropped here.
    private IEnumerable<UserControl> OpenTabs()
    {
        foreach (var uid in _tabs.Keys.Where(u => !_state.CurrentTabs.ContainsKey(u)).ToList())
            _tabs.Remove(uid);
        return _tabs.Values;
    }

    private static FontOptionsDialog.FontTarget ActiveFontTarget(UserControl uc) =>
        ((uc.FindName("tabLog0") as TabControl)?.SelectedItem as TabItem)?.Name switch
        {
            "tabWhisper0b" => FontOptionsDialog.FontTarget.Whisper,
            "tabAdmin0c" => FontOptionsDialog.FontTarget.Admin,
            _ => FontOptionsDialog.FontTarget.Chat,
        };

    /// <summary>The pin is one for the window, so every tab's pin button shows the same state.</summary>
    private void SetPinned(bool pinned)
    {
        _pinned = pinned;
        MainWin.GetPinService()?.SetUserPinned(pinned);
        foreach (var uc in OpenTabs())
        {
            if (uc.FindName("btnTabPin") is ToggleButton pin) pin.IsChecked = pinned;
        }
    }

    /// <summary>Empties the tab's panes and reads its log again from the history on.</summary>
    private void Reload(string uid, UserControl uc)
    {
        if (!_state.CurrentTabs.TryGetValue(uid, out var tab)) return;
        foreach (var name in new[] { "icChat0a", "icWhisper0b", "icAdmin0c" })
        {
            if (uc.FindName(name) is not ListBox list) continue;
            if (list.ItemsSource is IList items) items.Clear();
            else list.Items.Clear();
        }
        foreach (var name in new[] { "MainMessage0a", "MainMessage0b", "MainMessage0c" })
            (uc.FindName(name) as RichTextBox)?.Document.Blocks.Clear();
        InjectDateHeader(uc);
        MainWin.RestartLogTailing(uid, tab.LogPath);
    }

    /// <summary>
    /// Shows the tab's log in a window of its own, tailed live until the window closes.
    /// </summary>
    private void PopOut(string uid)
    {
        if (!_state.CurrentTabs.TryGetValue(uid, out var tab)) return;
        var text = new TextBox
        {
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            BorderThickness = new Thickness(0),
        };
        var window = new Window { Title = tab.Header, Width = 640, Height = 480, Content = text, Owner = MainWin };
        window.SetResourceReference(Control.BackgroundProperty, "MaterialDesignPaper");
        text.SetResourceReference(Control.ForegroundProperty, "MaterialDesignBody");
        text.Background = Brushes.Transparent;

        var tail = new LogTailService(tab.LogPath);
        window.Closed += (_, _) => tail.Dispose();
        tail.Start();
        window.Show();
        _ = ShowLinesAsync(tail, text);
    }

    // Started on the UI thread, so the text is appended there. Lines come in batches, so a long
    // history is one append rather than one per line; Dispose completes the reader and ends this.
    private static async Task ShowLinesAsync(LogTailService tail, TextBox text)
    {
        while (await tail.Lines.WaitToReadAsync())
        {
            text.AppendText(string.Join("\n", tail.DrainLines()) + "\n");
            text.ScrollToEnd();
        }
    }

    /// <summary>Shows the dual pane filled with the chat client's own log window, or hides it.</summary>
    private static void ToggleDual(UserControl uc, bool show)
    {
        DualLogView.Toggle(uc, show);
        if (show) DualLogView.PopulateFromHandle(uc, PalaceChatInterop.GetLogWindowHandle());
    }
}
