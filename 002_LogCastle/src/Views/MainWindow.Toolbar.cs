using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LogCastle.Helpers;
using LogCastle.Services;
using MaterialDesignThemes.Wpf;

namespace LogCastle.Views;

/// <summary>
/// The toolbar: chat-client focus, emoticons, GIFs, About/updates, search; plus the scroll
/// banners, the admin summary, the tab colours and the small once-only touches.
/// </summary>
public partial class MainWindow
{
    // ── Toolbar ──

    private void WireToolbarButtons()
    {
        // The icons' colour follows the front tab's colour zone; ApplyTabColors sets it.
        btnForeground.Click += (_, _) => BringChatClientToFront();
    }

    private void BringChatClientToFront()
    {
        var name = _settings.Config.PalaceAlpha ? "Palace" : "PalaceChat";
        var hwnd = Process.GetProcessesByName(name).Select(p => p.MainWindowHandle).FirstOrDefault(h => h != IntPtr.Zero);
        if (hwnd == IntPtr.Zero)
        {
            ShowSnackbar($"{name} is not running.");
            return;
        }
        if (Win32Interop.IsIconic(hwnd)) Win32Interop.ShowWindow(hwnd, Win32Interop.SW_RESTORE);
        // WindowPinService sees the client come to the front and pins this window over it,
        // unless the user turned pinning off.
        Win32Interop.SetForegroundWindow(hwnd);
    }

    // ── About and updates ──

    private void WireAboutPanel()
    {
        btnCheckUpdates.Click += async (_, _) =>
        {
            txtUpdateStatus.Text = App.Loc.Get("CheckingForUpdates", "Checking…");
            ShowUpdateResult(await UpdateService.CheckAsync(_state));
        };
        btnInstallUpdate.Click += (_, _) =>
        {
            // The updater replaces this program's files, so the window closes (saving tabs and
            // settings) once it has started, and stays open when there was no updater to start.
            if (UpdateService.LaunchUpdater(_state)) Close();
        };
    }

    private async void NotifyUpdateIfAvailableAsync()
    {
        var result = await UpdateService.CheckAsync(_state);
        ShowUpdateResult(result);
        if (result.IsUpdateAvailable)
            ShowSnackbar(string.Format(App.Loc.Get("UpdateAvailableSnack", "Version {0} is available. Open About to install it."), result.RemoteVersion));
    }

    private void ShowUpdateResult(UpdateCheckResult result)
    {
        // No remote version means the version file could not be read.
        txtUpdateStatus.Text = result.RemoteVersion == null ? App.Loc.Get("UpdateCheckFailed", "Could not check for updates.")
            : result.IsUpdateAvailable ? string.Format(App.Loc.Get("UpdateAvailable", "Version {0} is available."), result.RemoteVersion)
            : App.Loc.Get("UpToDate", "You are up to date.");
        var shown = result.IsUpdateAvailable ? Visibility.Visible : Visibility.Collapsed;
        btnInstallUpdate.Visibility = shown;
        UpdateDot.Visibility = shown;
    }

    // ── Search drawer ──

    private void WireSearchDrawer()
    {
        btnSearch.Click += (_, _) => { if (SearchDrawer.IsVisible) _logSearch.Close(); else _logSearch.Open(); };
        btnCloseSearch.Click += (_, _) => _logSearch.Close();
        txtSearch.KeyDown += async (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            txtSearchStatus.Text = App.Loc.Get("Searching", "Searching…");
            try
            {
                var hits = await _logSearch.SearchAsync(txtSearch.Text.Trim());
                lstSearchResults.ItemsSource = hits;
                txtSearchStatus.Text = hits.Count == 0 ? App.Loc.Get("NoMatches", "No matches.")
                    : string.Format(App.Loc.Get("MatchCount", "{0} matches, newest first."), hits.Count);
            }
            catch (IOException ex)
            {
                txtSearchStatus.Text = ex.Message;
            }
        };
        lstSearchResults.SelectionChanged += (_, _) =>
        {
            if (lstSearchResults.SelectedItem is LogSearchHit hit && !_logSearch.JumpTo(hit))
                ShowSnackbar(App.Loc.Get("LineNotShown", "That line is no longer shown in the tab."));
        };
        btnJumpDm.Click += (_, _) => { if (!_logSearch.JumpToDm()) ShowSnackbar(App.Loc.Get("OpenTabFirst", "Open a server tab first.")); };
    }

    // ── Scroll banners ──

    private static readonly Dictionary<string, string> s_bannerTextPanes = new()
    {
        ["scrollBannerChat0a"] = "MainMessage0a",
        ["scrollBannerWhisper0b"] = "MainMessage0b",
        ["scrollBannerAdmin0c"] = "MainMessage0c",
    };

    /// <summary>
    /// ServerTabView's banner click scrolls the pane's list. A pane that shows its text box
    /// instead (the RichTextBox fallback, or the admin pane's plain lines) is scrolled here, when
    /// the click reaches the window.
    /// </summary>
    private void WireScrollButtons()
    {
        AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, e) =>
        {
            if (e.OriginalSource is not Button banner || !s_bannerTextPanes.TryGetValue(banner.Name, out var rtbName)) return;
            if (_tabManager.SelectedUid is not { } uid || _tabManager.GetUserControl(uid)?.FindName(rtbName) is not RichTextBox { IsVisible: true } rtb) return;
            rtb.ScrollToEnd();
            banner.Visibility = Visibility.Collapsed;
        }), true);
    }

    // ── Emoticons ──

    private void WireEmotePicker()
    {
        // The plainest insert: the shortcode goes to the clipboard, ready to paste into the chat
        // client, where LogCastle shows it as the emoticon.
        popEmotes.Click += (_, _) => ReactionPickerPopup.Show(popEmotes, shortcode =>
            CopyToClipboard($":{shortcode}:", string.Format(App.Loc.Get("EmoteCopied", ":{0}: copied, paste it into the chat."), shortcode)));
    }

    private void CopyToClipboard(string text, string note)
    {
        try
        {
            Clipboard.SetDataObject(text, true);
            ShowSnackbar(note);
        }
        catch (ExternalException)
        {
            // Another program holds the clipboard open.
            ShowSnackbar(App.Loc.Get("ClipboardBusy", "The clipboard is busy, try again."));
        }
    }

    // ── GIFs ──

    private void WireGifPicker()
    {
        _gifSearchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        _gifSearchDebounce.Tick += (_, _) =>
        {
            _gifSearchDebounce.Stop();
            _ = LoadGifsAsync(txtGifSearch.Text.Trim());
        };
        txtGifSearch.TextChanged += (_, _) =>
        {
            _gifSearchDebounce.Stop();
            _gifSearchDebounce.Start();
        };
        GifPopupBox.Checked += (_, _) =>
        {
            // The categories load on the first open; later opens keep the last results.
            if (GifResultsPanel.Children.Count == 0) _ = LoadGifsAsync(txtGifSearch.Text.Trim());
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => txtGifSearch.Focus()));
        };
    }

    /// <summary>An empty query shows the categories; anything else the search results.</summary>
    private async Task LoadGifsAsync(string query)
    {
        // Each load cancels the one before it, so a slow old answer never replaces a newer one.
        _gifLoadCts?.Cancel();
        var cts = _gifLoadCts = new CancellationTokenSource();
        txtGifStatus.Text = App.Loc.Get("Loading", "Loading…");
        GifResultsPanel.Children.Clear();

        if (query.Length == 0)
        {
            var categories = await GifService.FetchCategoriesAsync();
            if (cts.IsCancellationRequested) return;
            foreach (var cat in categories)
            {
                var tile = GifTile(cat.Image, cat.SearchTerm);
                tile.Click += (_, _) => txtGifSearch.Text = cat.SearchTerm;
                GifResultsPanel.Children.Add(tile);
            }
            txtGifStatus.Text = categories.Count == 0 ? App.Loc.Get("GifsUnavailable", "GIFs are not available right now.") : "";
            return;
        }

        var results = await GifService.SearchAsync(query);
        if (cts.IsCancellationRequested) return;
        foreach (var gif in results)
        {
            var tile = GifTile(gif.TinyUrl, null);
            // The full GIF may be missing; the preview is then the link.
            var url = string.IsNullOrEmpty(gif.FullUrl) ? gif.TinyUrl : gif.FullUrl;
            tile.Click += (_, _) =>
            {
                GifPopupBox.IsChecked = false;
                CopyToClipboard(url, App.Loc.Get("GifCopied", "GIF link copied, paste it into the chat."));
            };
            GifResultsPanel.Children.Add(tile);
        }
        txtGifStatus.Text = results.Count == 0 ? App.Loc.Get("NoMatches", "No matches.") : "";
    }

    private static Button GifTile(string imageUrl, string? label)
    {
        var image = new Image { Width = 96, Height = 72, Stretch = Stretch.UniformToFill };
        try
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.UriSource = new Uri(imageUrl, UriKind.Absolute);
            // Decoding at tile size keeps a page of previews small in memory.
            bi.DecodePixelWidth = 96;
            bi.EndInit();
            image.Source = bi;
        }
        catch (UriFormatException) { }
        var content = new Grid();
        content.Children.Add(image);
        if (label != null)
            content.Children.Add(new TextBlock
            {
                Text = label, Foreground = Brushes.White, Background = new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0)),
                VerticalAlignment = VerticalAlignment.Bottom, Padding = new Thickness(3, 1, 3, 1), TextTrimming = TextTrimming.CharacterEllipsis,
            });
        return new Button { Content = content, Margin = new Thickness(2), Padding = new Thickness(0), BorderThickness = new Thickness(0), Cursor = Cursors.Hand, ToolTip = label };
    }

    // ── Once-only touches ──

    private void CheckYouTubeFeatureCard()
    {
        if (_settings.Config.YouTubeFeatureCardSeen) return;
        YouTubeFeatureCard.Visibility = Visibility.Visible;
        btnYouTubeGotIt.Click += (_, _) =>
        {
            _settings.Config.YouTubeFeatureCardSeen = true;
            _settings.Save();
            YouTubeFeatureCard.Visibility = Visibility.Collapsed;
        };
    }

    private void ApplyHolidayEasterEgg()
    {
        if (HolidayEasterEggs.GetHolidayIcon(_state.TimeProvider.GetLocalNow().DateTime) is not { } kind) return;
        HolidayIcon.Kind = kind;
        HolidayIcon.Visibility = Visibility.Visible;
    }

    // ── Tab colours ──

    /// <summary>
    /// Each tab gets its colour zone from TabWiringService when it opens, and tabs open at any
    /// time, so a slow tick keeps the colours in step: each tab's strip of pane headers is its own
    /// zone, the toolbar is the zone of the tab in front, and their icons follow the zone.
    /// </summary>
    private void StartTabColorTimer()
    {
        ApplyTabColors();
        _tabColorTick = _state.Ticks.Register(TimeSpan.FromSeconds(1), ApplyTabColors, "MainWindow.TabColors");
    }

    private void ApplyTabColors()
    {
        var selected = _tabManager.SelectedUid;
        var toolbarMode = nameof(ColorZoneMode.Standard);
        foreach (var uid in _state.CurrentTabs.Keys)
        {
            if (_tabManager.GetUserControl(uid) is not { } uc || uc.FindName("tabLog0") is not TabControl panes) continue;
            var mode = ColorZoneAssist.GetMode(panes).ToString();
            ToolbarForeground.ApplyInnerTabs(uc, mode);
            // The zone fills the strip behind the pane headers, as the package's tab style does;
            // the panes below keep the chat background.
            if (panes.Template?.FindName("headerPanel", panes) is Panel strip)
                strip.SetResourceReference(Panel.BackgroundProperty, ToolbarForeground.GetBackgroundResourceKey(mode));
            if (uc.FindName("TabHeaderButtons") is FrameworkElement buttons) UseZoneText(buttons, mode);
            if (uid == selected) toolbarMode = mode;
        }
        ToolbarForeground.Apply(this, toolbarMode);
        ToolbarZone.SetResourceReference(Border.BackgroundProperty, ToolbarForeground.GetBackgroundResourceKey(toolbarMode));
        UseZoneText(ToolbarZone, toolbarMode);
    }

    /// <summary>
    /// Inside a coloured zone the theme's body brush gives way to the zone's text brush, so the
    /// icons and labels that ask for it stay readable on the zone. The copy is renewed each tick,
    /// which also follows a change of theme.
    /// </summary>
    private void UseZoneText(FrameworkElement zone, string mode)
    {
        if (mode == nameof(ColorZoneMode.Standard))
            zone.Resources.Remove("MaterialDesignBody");
        else
            zone.Resources["MaterialDesignBody"] = FindResource(ToolbarForeground.GetForegroundResourceKey(mode));
    }

    // ── Admin summary ──

    /// <summary>
    /// A burst of admin cards (a tab replaying its history) ends in one rebuild, 400 ms after the
    /// last card.
    /// </summary>
    public void DebouncedAdminTreeRebuild(string uid)
    {
        var timer = _adminTreeDebounce.GetOrAdd(uid, key =>
        {
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            t.Tick += (_, _) =>
            {
                t.Stop();
                // Only the open tab's summary is shown; another tab's is built when it is selected.
                if (_tabManager.SelectedUid != key) return;
                _adminTreeService ??= new AdminTreeService(AdminTree);
                _adminTreeService.Rebuild(_tabManager.GetUserControl(key));
            };
            return t;
        });
        timer.Stop();
        timer.Start();
    }
}
