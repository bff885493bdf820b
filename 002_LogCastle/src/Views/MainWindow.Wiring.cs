using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LogCastle.Rendering;
using LogCastle.Services;
using MaterialDesignThemes.Wpf;

namespace LogCastle.Views;

/// <summary>
/// Window life cycle, the left drawer (theme, settings, notifications, translation skip list),
/// the snackbar and the empty state.
/// </summary>
public partial class MainWindow
{
    private OnboardingWizard? _wizard;
    private DispatcherTimer? _snackbarTimer;

    private (CheckBox Box, Func<LogCastleConfig, bool> Get, Action<LogCastleConfig, bool> Set)[] SettingBoxes() => new (CheckBox, Func<LogCastleConfig, bool>, Action<LogCastleConfig, bool>)[]
    {
        (chkMarkdown, c => c.Markdown, (c, v) => c.Markdown = v),
        (chkEmoticons, c => c.Emoticons, (c, v) => c.Emoticons = v),
        (chkRainbow, c => c.RainbowEnabled, (c, v) => c.RainbowEnabled = v),
        (chkRadial, c => c.RadialEnabled, (c, v) => c.RadialEnabled = v),
        (chkCardAnimations, c => c.CardAnimations, (c, v) => c.CardAnimations = v),
        (chkUnifiedChat, c => c.UnifiedChat, (c, v) => c.UnifiedChat = v),
        (chkPalaceAlpha, c => c.PalaceAlpha, (c, v) => c.PalaceAlpha = v),
        (chkNotifySound, c => c.NotifySound, (c, v) => c.NotifySound = v),
    };

    private void RestoreSettings()
    {
        var cfg = _settings.Config;
        foreach (var (box, get, _) in SettingBoxes()) box.IsChecked = get(cfg);
        chkDarkTheme.IsChecked = cfg.IsDarkTheme;
        txtNotifyKeywords.Text = string.Join(", ", cfg.NotifyKeywords);
        NotifyColorSwatch.Background = TryParseColor(cfg.NotifyCardColor, out var c) ? new SolidColorBrush(c) : null;
        LoadTranslationSkipChips();
    }

    // ── Left drawer ──

    private void WireDrawerEvents()
    {
        SetDrawerOpen(false);
        LeftDrawer_Open_TglBtn.Checked += (_, _) => SetDrawerOpen(true);
        LeftDrawer_Open_TglBtn.Unchecked += (_, _) => SetDrawerOpen(false);
        DrawerScrim.MouseLeftButtonDown += (_, _) => LeftDrawer_Open_TglBtn.IsChecked = false;
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape || _isCollapsed) return;
            LeftDrawer_Open_TglBtn.IsChecked = false;
            e.Handled = true;
        };

        // The admin summary follows the open tab.
        AdminExpander.Expanded += (_, _) => { if (_tabManager.SelectedUid is { } uid) DebouncedAdminTreeRebuild(uid); };
        _tabManager.TabSelected += uid => DebouncedAdminTreeRebuild(uid);
        _tabManager.TabRemoved += uid => { if (_adminTreeDebounce.TryRemove(uid, out var t)) t.Stop(); };
    }

    private void SetDrawerOpen(bool open)
    {
        _isCollapsed = !open;
        LeftDrawer.Visibility = DrawerScrim.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
    }

    // ── Theme ──

    private void WireThemeEvents()
    {
        chkDarkTheme.Checked += (_, _) => SetDarkTheme(true);
        chkDarkTheme.Unchecked += (_, _) => SetDarkTheme(false);
    }

    private void SetDarkTheme(bool dark)
    {
        _settings.Config.IsDarkTheme = dark;
        _settings.Save();
        ApplyTheme();
    }

    private void ApplyTheme()
    {
        var cfg = _settings.Config;
        ThemeService.ApplyThemeToWindow(this, cfg.IsDarkTheme, cfg.PrimaryColor, cfg.SecondaryColor);
    }

    private void PopulateSwatches()
    {
        ColorPalette.SeedFromSettings(_state, _settings);
        PrimarySwatches.ItemsSource = ColorPalette.Primary;
        SecondarySwatches.ItemsSource = ColorPalette.Secondary;
        PrimarySwatches.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, e) => OnSwatchClick(e, primary: true)));
        SecondarySwatches.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, e) => OnSwatchClick(e, primary: false)));
    }

    private void OnSwatchClick(RoutedEventArgs e, bool primary)
    {
        if (e.OriginalSource is not Button { Tag: string hex }) return;
        SetThemeColor(primary, hex);
        _settings.Save();
        RestoreThemeColorPickerState();
    }

    private void SetThemeColor(bool primary, string hex)
    {
        if (primary) _settings.Config.PrimaryColor = hex;
        else _settings.Config.SecondaryColor = hex;
        ApplyTheme();
    }

    /// <summary>Shows the colour of the picker's target (primary or secondary) in the picker.</summary>
    private void RestoreThemeColorPickerState()
    {
        var cfg = _settings.Config;
        var hex = rbPickSecondary.IsChecked == true ? cfg.SecondaryColor : cfg.PrimaryColor;
        if (TryParseColor(hex, out var c)) ThemeColorPicker.Color = c;
        txtPickerHex.Text = hex;
    }

    private void WireColorPickerEvents()
    {
        rbPickPrimary.Checked += (_, _) => RestoreThemeColorPickerState();
        rbPickSecondary.Checked += (_, _) => RestoreThemeColorPickerState();
        // The picker sets its colour before these handlers run. Moves count only while the button
        // is held, so hovering over the picker changes nothing.
        ThemeColorPicker.PreviewMouseDown += (_, _) => { _pickerMouseDown = true; OnPickerColor(); };
        ThemeColorPicker.PreviewMouseMove += (_, _) => { if (_pickerMouseDown) OnPickerColor(); };
        ThemeColorPicker.PreviewMouseUp += (_, _) =>
        {
            if (!_pickerMouseDown) return;
            _pickerMouseDown = false;
            // The released colour joins the custom list, and so the swatches.
            var primary = rbPickSecondary.IsChecked != true;
            var list = primary ? _settings.Config.CustomColors1 : _settings.Config.CustomColors2;
            var hex = FormatHex(ThemeColorPicker.Color);
            list.RemoveAll(h => h.Equals(hex, StringComparison.OrdinalIgnoreCase));
            list.Insert(0, hex);
            if (list.Count > 8) list.RemoveRange(8, list.Count - 8);
            ColorPalette.SeedFromSettings(_state, _settings);
            _colorSaveTimer.Stop();
            _colorSaveTimer.Start();
        };
    }

    private void OnPickerColor()
    {
        var hex = FormatHex(ThemeColorPicker.Color);
        txtPickerHex.Text = hex;
        SetThemeColor(rbPickSecondary.IsChecked != true, hex);
        // A drag gives many colours; the timer saves once the input rests.
        _colorSaveTimer.Stop();
        _colorSaveTimer.Start();
    }

    /// <summary>A small modal dialog with a colour surface, a hex box and OK; OK hands the colour on.</summary>
    public void ShowColorPickerDialogForHex(string initialHex, Action<string> onPicked)
    {
        var picker = new ColorPicker { Height = 160, Margin = new Thickness(0, 0, 0, 8) };
        if (TryParseColor(initialHex, out var initial)) picker.Color = initial;
        var hexBox = new TextBox { Text = initialHex, Margin = new Thickness(0, 0, 0, 8) };
        picker.PreviewMouseMove += (_, e) => { if (e.LeftButton == MouseButtonState.Pressed) hexBox.Text = FormatHex(picker.Color); };
        picker.PreviewMouseDown += (_, _) => hexBox.Text = FormatHex(picker.Color);
        hexBox.TextChanged += (_, _) => { if (TryParseColor(hexBox.Text, out var typed)) picker.Color = typed; };

        var ok = new Button { Content = "OK", IsDefault = true, Padding = new Thickness(14, 2, 14, 2), Margin = new Thickness(0, 0, 6, 0) };
        var cancel = new Button { Content = "Cancel", IsCancel = true, Padding = new Thickness(10, 2, 10, 2) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        var body = new StackPanel { Margin = new Thickness(12) };
        body.Children.Add(picker);
        body.Children.Add(hexBox);
        body.Children.Add(buttons);

        var win = new Window
        {
            Title = "Pick a colour",
            Width = 320,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            Owner = this,
            Content = body,
        };
        win.SetResourceReference(BackgroundProperty, "MaterialDesignPaper");
        win.SetResourceReference(ForegroundProperty, "MaterialDesignBody");
        ok.Click += (_, _) => { if (TryParseColor(hexBox.Text, out _)) win.DialogResult = true; };

        // As with the font dialog, pinning pauses so the dialog is not hidden behind this window.
        GetPinService()?.SuspendPin();
        bool? result;
        try { result = win.ShowDialog(); }
        finally { GetPinService()?.ResumePin(); }
        if (result == true && TryParseColor(hexBox.Text, out var picked)) onPicked(FormatHex(picked));
    }

    // ── Settings ──

    private void WireSettingsCheckboxes()
    {
        foreach (var (box, _, set) in SettingBoxes())
        {
            RoutedEventHandler save = (_, _) =>
            {
                set(_settings.Config, box.IsChecked == true);
                _settings.Save();
            };
            box.Checked += save;
            box.Unchecked += save;
        }
    }

    // ── Notifications ──

    private void WireNotificationEvents()
    {
        // The sound checkbox is one of SettingBoxes; the keywords save when the box is left or
        // Enter is pressed.
        txtNotifyKeywords.LostFocus += (_, _) => SaveNotifyKeywords();
        txtNotifyKeywords.KeyDown += (_, e) => { if (e.Key == Key.Enter) SaveNotifyKeywords(); };
        btnNotifyCardColor.Click += (_, _) => ShowColorPickerDialogForHex(_settings.Config.NotifyCardColor, hex =>
        {
            _settings.Config.NotifyCardColor = hex;
            _settings.Save();
            NotifyColorSwatch.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)!);
        });
    }

    private void SaveNotifyKeywords()
    {
        var keywords = txtNotifyKeywords.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var list = _settings.Config.NotifyKeywords;
        if (list.SequenceEqual(keywords)) return;
        list.Clear();
        list.AddRange(keywords);
        _settings.Save();
    }

    // ── Translation skip list ──

    private void WireTranslationSkipEvents()
    {
        btnAddSkip.Click += (_, _) => AddTranslationSkip();
        txtSkipEntry.KeyDown += (_, e) => { if (e.Key == Key.Enter) AddTranslationSkip(); };
    }

    private List<string> SkipList(int kind) => kind switch
    {
        1 => _settings.Config.TranslationSkipPhrases,
        2 => _settings.Config.TranslationSkipUsers,
        _ => _settings.Config.TranslationSkipWords,
    };

    private void AddTranslationSkip()
    {
        var text = txtSkipEntry.Text.Trim();
        if (text.Length == 0) return;
        var list = SkipList(cmbSkipKind.SelectedIndex);
        if (!list.Contains(text, StringComparer.OrdinalIgnoreCase)) list.Add(text);
        txtSkipEntry.Clear();
        OnTranslationSkipChanged();
    }

    private void OnTranslationSkipChanged()
    {
        _settings.Save();
        App.Translation.ReloadWhitelist();
        LoadTranslationSkipChips();
    }

    /// <summary>One removable chip per skipped word, "phrase" and @user.</summary>
    private void LoadTranslationSkipChips()
    {
        TranslationSkipChips.Children.Clear();
        foreach (var kind in new[] { 0, 1, 2 })
        {
            foreach (var entry in SkipList(kind).ToList())
            {
                var label = kind switch { 1 => $"\"{entry}\"", 2 => "@" + entry, _ => entry };
                var remove = new Button { Padding = new Thickness(2), Margin = new Thickness(4, 0, 0, 0), Background = Brushes.Transparent, BorderThickness = new Thickness(0), ToolTip = "Remove" };
                remove.Content = new PackIcon { Kind = PackIconKind.Close, Width = 12, Height = 12 };
                // The list is looked up at the click, as a settings reload replaces it.
                remove.Click += (_, _) => { SkipList(kind).Remove(entry); OnTranslationSkipChanged(); };
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
                row.Children.Add(remove);
                var chip = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 2, 4, 2), Margin = new Thickness(0, 0, 4, 4), Child = row };
                chip.SetResourceReference(Border.BackgroundProperty, "MaterialDesignDivider");
                TranslationSkipChips.Children.Add(chip);
            }
        }
    }

    private void OpenTranslationExpander()
    {
        LeftDrawer_Open_TglBtn.IsChecked = true;
        TranslationExpander.IsExpanded = true;
        // The drawer has just been shown, so the scroll waits until it is laid out.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(TranslationExpander.BringIntoView));
    }

    // ── Texts, snackbar, empty state ──

    private void ApplyLocalization()
    {
        // The XAML text of each element is its fallback, so a missing key leaves it as is.
        var items = new (FrameworkElement Element, string Key)[]
        {
            (ThemeExpander, "Theme"), (SettingsExpander, "Settings"), (NotificationsExpander, "Notifications"),
            (TranslationExpander, "Translation"), (AdminExpander, "AdminActivity"), (chkDarkTheme, "DarkTheme"),
            (txtPrimaryLabel, "PrimaryColor"), (txtSecondaryLabel, "SecondaryColor"), (txtCustomLabel, "CustomColor"),
            (txtKeywordsLabel, "NotifyKeywords"), (chkNotifySound, "NotifySound"), (txtNotifyColor, "NotifyCardColor"),
            (txtSkipLabel, "NeverTranslate"), (txtEmptyTitle, "EmptyStateTitle"), (txtEmptyHint, "EmptyStateHint"),
            (txtSearchTitle, "SearchTitle"), (btnJumpDm, "JumpToDms"), (btnCheckUpdates, "CheckForUpdates"),
            (btnInstallUpdate, "InstallUpdate"), (txtSplashLoading, "Loading"), (txtYouTubeTitle, "LinkPreviewsTitle"),
            (txtYouTubeBody, "LinkPreviewsBody"), (btnYouTubeGotIt, "GotIt"),
        };
        foreach (var (element, key) in items)
        {
            switch (element)
            {
                case HeaderedContentControl h when h.Header is string text: h.Header = App.Loc.Get(key, text); break;
                case ContentControl c when c.Content is string text: c.Content = App.Loc.Get(key, text); break;
                case TextBlock t: t.Text = App.Loc.Get(key, t.Text); break;
            }
        }
    }

    public void ShowSnackbar(string message)
    {
        SnackbarText.Text = message;
        SnackbarHost.Visibility = Visibility.Visible;
        if (_snackbarTimer == null)
        {
            _snackbarTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            _snackbarTimer.Tick += (_, _) => { _snackbarTimer.Stop(); SnackbarHost.Visibility = Visibility.Collapsed; };
        }
        // A new message restarts the time, so each one stays up for the full four seconds.
        _snackbarTimer.Stop();
        _snackbarTimer.Start();
    }

    public void RefreshEmptyState()
    {
        bool empty = _state.CurrentTabs.Count == 0;
        EmptyStatePanel.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        tabControl.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
    }

    // ── Window position and closing ──

    private void RestoreWindowPosition()
    {
        var cfg = _settings.Config;
        var saved = new Rect(cfg.WindowLeft, cfg.WindowTop, cfg.WindowWidth, cfg.WindowHeight);
        var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        // A position on a monitor that is gone would open the window out of sight, so it is used
        // only while it still overlaps the screens.
        if (cfg.WindowWidth > 0 && cfg.WindowHeight > 0 && saved.IntersectsWith(screen))
        {
            Left = saved.Left;
            Top = saved.Top;
            Width = saved.Width;
            Height = saved.Height;
        }
        if (cfg.WindowMaximized) WindowState = WindowState.Maximized;

        // The wizard measures its spotlight targets, so it starts once the restored layout and
        // the switch to the main page have been laid out.
        _wizard = new OnboardingWizard(this, _settings);
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(_wizard.ShowIfNeeded));
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e) => _wizard?.RecalculateSpotlight();

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        var cfg = _settings.Config;
        // RestoreBounds holds the normal-state bounds while maximized or minimized.
        var bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, ActualWidth, ActualHeight) : RestoreBounds;
        if (!bounds.IsEmpty)
        {
            cfg.WindowLeft = bounds.Left;
            cfg.WindowTop = bounds.Top;
            cfg.WindowWidth = bounds.Width;
            cfg.WindowHeight = bounds.Height;
        }
        cfg.WindowMaximized = WindowState == WindowState.Maximized;
        // TabManager keeps SavedTabs in tab order; the paths are brought up to date here, because
        // the midnight rollover moves a tab to the next day's log without saving.
        foreach (var saved in cfg.SavedTabs)
        {
            if (_state.CurrentTabs.Values.FirstOrDefault(t => t.Header.Equals(saved.ServerName, StringComparison.OrdinalIgnoreCase)) is { } open)
                saved.LogFilePath = open.LogPath;
        }
        // This save also covers a colour edit still waiting on the save timer.
        _colorSaveTimer.Stop();
        _settings.Save();

        foreach (var uid in _state.CurrentTabs.Keys.ToList()) StopLogTailing(uid);
        _cacheCleanupTick?.Dispose();
        _tabColorTick?.Dispose();
        _burstStateSweep?.Dispose();
        _windowPin?.Dispose();
    }

    private static bool TryParseColor(string? hex, out Color color)
    {
        color = default;
        if (string.IsNullOrWhiteSpace(hex)) return false;
        try { color = (Color)ColorConverter.ConvertFromString(hex.Trim())!; return true; }
        catch { return false; }
    }

    private static string FormatHex(Color c) => string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B);
}
