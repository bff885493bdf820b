using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using HtmlAgilityPack;
using LogCastle.Helpers;
using LogCastle.Services;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using LogCastle.Rendering;

namespace LogCastle.Views
{
    public partial class MainWindow : Window
    {

        // ====================== Tab manager (owns tabs, header buttons, LogTabState) ======================
        private LogCastle.Services.TabManager _tabManager;
        public LogCastle.Services.TabManager GetTabManager() => _tabManager;

        // ====================== Tab wiring service (popouts, pins, auto-kick, admin alerts) ======================
        private TabWiringService _tabWiringService;
        public TabWiringService GetTabWiringService() => _tabWiringService;

        // ====================== Discord service (posts to Discord webhooks) ======================
        private LogCastle.Services.DiscordService _discordService;
        public LogCastle.Services.DiscordService GetDiscordService() => _discordService;

        // ====================== Discord wiring service (left-drawer Discord expander UI) ======================
        private DiscordWiringService _discordWiring;

        // ====================== Server tab profile panel (Account + Profile color/flags) ======================
        private SyncPanelService _profilePanel;

        // ====================== Log search & Jump-to-DM ======================
        private LogSearchService _logSearch;
        public LogSearchService GetLogSearch() => _logSearch;

        // ====================== Picture-in-Picture + window pin + lock ======================
        private LogCastle.Services.WindowPinService _windowPin;
        public LogCastle.Services.WindowPinService GetPinService() => _windowPin;

        public void SetTranslationComposerEnabled(bool enabled)
        {
            LogCastle.Controls.TranslationComposer composer = FindName("TranslationComposerPane") as LogCastle.Controls.TranslationComposer;
            if (composer != null)
            {
                composer.SetEnabled(enabled);
            }
        }

        // ====================== Midnight rollover (log-path swap + date-header reinjection) ======================
        private LogCastle.Services.MidnightRolloverService _midnightRollover;

        // ====================== Emoticon post-render reflow ======================
        private EmoticonService _emoticonService;

        // ====================== Admin summary tree (left drawer) ======================
        private AdminTreeService _adminTreeService;

        private readonly System.Windows.Threading.DispatcherTimer _colorSaveTimer;
        private IDisposable _cacheCleanupTick;
        private IDisposable _tabColorTick;
        private IDisposable _burstStateSweep;

        /// <summary>
        /// Debounces the GIF picker's search input.
        /// </summary>
        private DispatcherTimer _gifSearchDebounce;
        private LogCastle.Services.SettingsConfigWatcher _settingsWatcher;
        /// <summary>
        /// CancellationTokenSource for the in-flight GIF picker search/page-load HTTP call. Each new search
        /// cancels the previous source so cheap sequences of keystrokes/scrolls don't accumulate stale tasks.
        /// </summary>
        private CancellationTokenSource _gifLoadCts;
        private readonly AppState _state = App.State;
        private readonly SettingsService _settings = App.Settings;
        private readonly ConcurrentDictionary<string, DispatcherTimer> _adminTreeDebounce = new ConcurrentDictionary<string, DispatcherTimer>();
        private readonly ConcurrentDictionary<string, LogTailService> _tailServices = new ConcurrentDictionary<string, LogTailService>();
        private readonly ConcurrentDictionary<string, IDisposable> _tickSubscriptions = new ConcurrentDictionary<string, IDisposable>();

        private readonly MediaPlayer _notifyPlayer = new MediaPlayer();
        /// <summary>
        /// Reused per-UID StringBuilder for partial-line accumulation in both initial-read and tail-batch paths.
        /// </summary>
        private readonly ConcurrentDictionary<string, StringBuilder> _lineBuffers = new ConcurrentDictionary<string, StringBuilder>();
        private bool _pickerMouseDown;

        private bool _isCollapsed;

        public MainWindow()
        {
            InitializeComponent();
            // Color edits restart this 600ms timer, so a burst of picks ends in one Save once
            // input pauses for 600ms.
            _colorSaveTimer = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(600) };
            // Stopping first makes the timer one-shot; without it Save would repeat every 600ms.
            _colorSaveTimer.Tick += (_, _) => { _colorSaveTimer.Stop(); _settings.Save(); };
            // Registered in the constructor, before Loaded, so the log cache is pruned every 60
            // seconds even before any tab opens.
            _cacheCleanupTick = _state.Ticks.Register(System.TimeSpan.FromSeconds(60), PruneLogCache, "MainWindow.CacheCleanup");
            Loaded += OnLoaded;
            Closing += OnClosing;
            SizeChanged += OnSizeChanged;
        }

        /// <summary>
        /// Sets SelectedIndex on the given transitioner through reflection; a null target is ignored.
        /// </summary>
        private static void SetTransitionerIndex(object t, int i)
        {
            // The transitioner is reached by reflection, so a missing element or a type without
            // SelectedIndex is skipped instead of throwing.
            if (t == null) return;
            t.GetType().GetProperty("SelectedIndex")?.SetValue(t, i);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            ThemeService.ApplyThemeToWindow(this, _settings.Config.IsDarkTheme, _settings.Config.PrimaryColor, _settings.Config.SecondaryColor);

            StackPanel tabHeaderPanel = (StackPanel)FindName("TabHeaderPanel");
            System.Windows.Controls.TabControl tabControl = (System.Windows.Controls.TabControl)FindName("tabControl");
            // The tab manager is built first because later wiring, ChatRenderer and the rollover
            // callback all read _tabManager.
            _tabManager = new LogCastle.Services.TabManager(tabControl, tabHeaderPanel, _state);
            _tabManager.TabAdded += OnTabAdded;
            _tabManager.TabRemoved += OnTabRemoved;
            _tabManager.TabSelected += OnTabSelected;
            ChatRenderer.TabManager = _tabManager;

            // Tab wiring service — hosts header Settings/Pin/Refresh/Jump/Pop-out button logic
            // and per-tab random pastel color.
            _tabWiringService = new TabWiringService(_state, _settings);
            // Discord service — channel chips chunk-post the DM/whisper tab to the configured webhook.
            _discordService = new LogCastle.Services.DiscordService(_state, _settings);
            _discordWiring = new DiscordWiringService(_state, _settings, _discordService);
            _discordWiring.WireExpander(this);
            // Log search service — sets up shortcut handling and the search UI.
            _logSearch = new LogSearchService(_state, this);
            _profilePanel = new SyncPanelService(this,
                (msg, _) => ShowSnackbar(msg),
                (initialHex, onPicked) => ShowColorPickerDialogForHex(initialHex, onPicked));
            _profilePanel.Wire();

            // Wire the translation composer's enabled flag into the tab-wiring service so the
            // per-tab Language pin button can refresh its Checked state when the user toggles
            // the composer's master switch from the left drawer.
            LogCastle.Controls.TranslationComposer composer = FindName("TranslationComposerPane") as LogCastle.Controls.TranslationComposer;
            if (composer != null)
            {
                composer.EnabledChanged += (_, _) => _tabWiringService?.RefreshComposerCheckedState();
            }

            // Midnight rollover — timer, log-path swap, date-header reinjection.
            _midnightRollover = new LogCastle.Services.MidnightRolloverService(_state, (uid, newPath) =>
            {
                if (_state.CurrentTabs.TryGetValue(uid, out LogCastle.Services.TabState ts))
                {
                    // The old path mapping is removed before the new one is added, so a log path
                    // resolves to at most one tab and a stale path never keeps routing lines to
                    // this uid.
                    _state.LogPathToUidMapping.TryRemove(ts.LogPath, out _);
                    ts.LogPath = newPath;
                    _state.LogPathToUidMapping[newPath] = uid;
                }
                // Tailing restarts after the path swap so the new tail reads the file the tab
                // state now points at.
                RestartLogTailing(uid, newPath);
                var uc = _tabManager?.GetUserControl(uid);
                if (uc != null)
                {
                    _tabWiringService.InjectDateHeader(uc);
                }
            });

            // Empty-state panel is in XAML — visibility controlled by wire-ups

            // Tick-shaped periodic work — burst-state sweep. The midnight rollover timer is owned by MidnightRolloverService now.
            _burstStateSweep = _state.Ticks.Register(System.TimeSpan.FromSeconds(30), SweepStaleBurstState, "MainWindow.BurstStateSweep");
            tabControl.SelectionChanged += OnServerTabSelectionChanged;

            // Any failure opening the sound is swallowed; the window still loads and keyword
            // alerts just stay silent.
            try
            {
                string soundPath = System.IO.Path.Combine(_state.ProjectPath, "Resources", "Sounds", "notify.mp3");
                if (System.IO.File.Exists(soundPath))
                {
                    _notifyPlayer.Open(new Uri(System.IO.Path.GetFullPath(soundPath), UriKind.Absolute));
                    _notifyPlayer.Volume = 1.0;
                }
            }
            catch
            {
            }
            ChatRenderer.OnKeywordMatched = () =>
            {
                try
                {
                    // Rewinding before Play lets a keyword match that arrives while the sound is
                    // still playing restart it from the start.
                    _notifyPlayer.Position = System.TimeSpan.Zero;
                    _notifyPlayer.Play();
                }
                catch
                {
                }
            };
            ChatRenderer.OnAdminCardAdded = uid => DebouncedAdminTreeRebuild(uid);
            // Whitelist changes may be raised off the UI thread, so the chip reload is queued on
            // the Dispatcher.
            ChatRenderer.WhitelistChanged += () => Dispatcher.BeginInvoke(new Action(LoadTranslationSkipChips));
            ChatRenderer.ManageWhitelistRequested += () =>
            {
                // Hop the UI thread and open the Left drawer's Translation expander.
                Dispatcher.BeginInvoke(new Action(OpenTranslationExpander));
            };

            // Settings are restored before the Wire* calls, so handlers attached afterwards don't
            // fire for the restored values.
            RestoreSettings();
            WireDrawerEvents();
            WireThemeEvents();
            WireSettingsCheckboxes();
            WireNotificationEvents();
            WireTranslationSkipEvents();
            WireColorPickerEvents();
            WireAddTabButton();
            WireToolbarButtons();
            WireAboutPanel();
            WireSearchDrawer();
            WireScrollButtons();
            PopulateSwatches();
            RestoreThemeColorPickerState();
            RestoreWindowPosition();
            WireEmotePicker();
            WireGifPicker();
            ApplyLocalization();
            if (FindName("txtReleaseChip") is TextBlock releaseChip)
            {
                releaseChip.Text = _state.IsBetaRelease
                    ? App.Loc.Get("BetaRelease", "BETA RELEASE")
                    : App.Loc.Get("PublicRelease", "PUBLIC RELEASE");
            }

            if (FindName("txtVersionPill") is TextBlock version)
            {
                version.Text = $"v{_state.CurrentVersion}";
            }

            CheckYouTubeFeatureCard();
            SetTransitionerIndex(FindName("Transitioner"), 1);
            // This call is not awaited, so the lines below run while saved tabs are still loading.
            LoadSavedTabsAsync();
            ApplyHolidayEasterEgg();
            StartTabColorTimer();

            _windowPin = new LogCastle.Services.WindowPinService(this, _state);
            _windowPin.Start();

            // Ctrl + Mouse Wheel font-size shortcut. Window-scope preview handler
            // handles any focus location — ChatRenderer output, header buttons, the
            // MD drawer, everything. Step is ±1px and clamped to [8px, 72px]; the
            // active tab's header mode (ChatView / WhisperView / AdminView) decides
            // which setting key is mutated and which ChatRenderer apply method fires.
            // Empty state, no tab selected, or modifier not held = falls through untouched.
            PreviewMouseWheel += OnCtrlMouseWheelFontSize;

            // External-edit reload — LogCastleSettingsv2.json can be hand-edited while
            // the app is running. Native watcher + debounce + diff keeps the in-memory
            // config in sync. Started after the first LoadTabs so the user's first
            // keystroke after launch isn't racing with " this user just edited the file"
            // state; subsequent edits land cleanly.
            _settingsWatcher = new LogCastle.Services.SettingsConfigWatcher(_settings, OnSettingsConfigChanged);
            // The watcher starts only after the window and tabs are wired, since its callback uses
            // _tabManager.
            _settingsWatcher.Start();

            NotifyUpdateIfAvailableAsync();
            RefreshEmptyState();
        }

        /// <summary>
        /// Fires on the UI thread after SettingsConfigWatcher's debounce AND a
        /// content diff confirm the file actually changed. Diff-detected only
        /// colors / backgrounds are pushed right now since those
        /// are the categories users hand-edit; everything else (paths, log
        /// history, etc.) requires an app restart and we don't pretend to apply
        /// it live.
        /// </summary>
        private void OnSettingsConfigChanged()
        {
            // A false Reload leaves the current config as is and skips every re-apply below.
            if (!_settings.Reload())
            {
                return;
            }

            // Re-seed the theme collection — primary/secondary seeds are derived
            // from the persisted custom-color lists, so a hand-edited customColors1/2
            // entry actually changes the seed and needs to land in the palette.
            ColorPalette.SeedFromSettings(_state, _settings);

            // Reload background bytes from disk — catches a hand-edited
            // Background file path. If the path doesn't change the file's
            // bytes will be re-read and the gradient cache will evict on the
            // next user-driven background flip; until then the visual is
            // already correct.
            BackgroundService.RefreshImage(_settings);

            // Re-apply per-tab backgrounds — a hand-edit of the file path or
            // background toggle has to land on every existing tab immediately.
            BackgroundService.ApplyToAllTabs(_state, _tabManager.GetUserControl);
        }

        private void OnCtrlMouseWheelFontSize(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // Without Ctrl held the wheel event passes on untouched, so normal scrolling keeps
            // working.
            if ((Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == 0)
            {
                return;
            }

            string uid = _tabManager?.SelectedUid;
            if (uid == null)
            {
                return;
            }

            // Every bail-out below leaves e.Handled false, so the wheel scrolls normally when no
            // log view applies.
            var uc = _tabManager.GetUserControl(uid);
            if (uc == null)
            {
                return;
            }

            if (!(uc.FindName("tabLog0") is System.Windows.Controls.TabControl logTab))
            {
                return;
            }

            System.Windows.Controls.TabItem active = logTab.SelectedItem as System.Windows.Controls.TabItem;
            if (active == null)
            {
                return;
            }

            string activeName = active.Name;
            LogCastleConfig cfg = _settings.Config;

            // Only the sign of Delta counts: one notch or a fast multi-notch spin both move the
            // size by exactly 1px.
            int delta = e.Delta > 0 ? 1 : -1;

            if (activeName == "tabChat0a")
            {
                // The stored size is rounded first, so 12.6 becomes 13 and one step up gives 14,
                // keeping sizes whole numbers.
                int current = (int)Math.Round(cfg.ChatFontSize);
                // Clamped to 8..72; at 72 a further step gives 72 again, so nothing is saved or
                // re-rendered.
                int next = Math.Clamp(current + delta, 8, 72);
                if (next != current)
                {
                    cfg.ChatFontSize = next;
                    // The chat size is also written to FontSize, which the whisper and admin
                    // branches leave alone.
                    cfg.FontSize = next;
                    _settings.Save();
                    ChatRenderer.UpdateAllChatFontSize(next);
                }
                // Handled is set even when the size hits a clamp bound, so Ctrl+wheel over a chat
                // view never scrolls it.
                e.Handled = true;
                return;
            }

            if (activeName == "tabWhisper0b")
            {
                int current = (int)Math.Round(cfg.WhisperFontSize);
                int next = Math.Clamp(current + delta, 8, 72);
                if (next != current)
                {
                    cfg.WhisperFontSize = next;
                    _settings.Save();
                    ChatRenderer.UpdateAllWhisperFontSize(next);
                }
                e.Handled = true;
                return;
            }

            if (activeName == "tabAdmin0c")
            {
                int current = (int)Math.Round(cfg.AdminFontSize);
                int next = Math.Clamp(current + delta, 8, 72);
                if (next != current)
                {
                    cfg.AdminFontSize = next;
                    _settings.Save();
                    ChatRenderer.UpdateAllAdminFontSize(next);
                }
                e.Handled = true;
            }
        }

        // ========================================
        // ADD TAB BUTTON WIRING
        // ========================================

        private void WireAddTabButton()
        {
            if (FindName("addTabButton") is System.Windows.Controls.Button addTabBtn)
            {
                // PreviewMouseDown — rebuilds and opens the server menu on any mouse button press.
                addTabBtn.PreviewMouseDown += (_, e) =>
                {
                    PopulateServerMenu();
                    e.Handled = true;
                };
            }
        }

        /// <summary>
        /// The menu is rebuilt from scratch each time, so servers that stopped logging or were
        /// opened since the last press are reflected.
        /// </summary>
        private void PopulateServerMenu()
        {
            Button addTabBtn = FindName("addTabButton") as Button;
            if (addTabBtn == null)
            {
                return;
            }
            ContextMenu menu = addTabBtn.ContextMenu;
            if (menu == null)
            {
                menu = new ContextMenu();
                addTabBtn.ContextMenu = menu;
            }
            // Items are cleared first; reusing one ContextMenu without this would stack duplicate
            // entries on each press.
            menu.Items.Clear();

            // A missing log folder shows one disabled item, so the click still gives visible
            // feedback instead of nothing.
            if (!Directory.Exists(_state.LogPath))
            {
                menu.Items.Add(new MenuItem { Header = "(Log folder not found)", IsEnabled = false });
                menu.PlacementTarget = addTabBtn;
                menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                menu.IsOpen = true;
                return;
            }

            // The local time from _state.TimeProvider decides which logs count as active.
            var now = _state.TimeProvider.GetLocalNow().DateTime;
            bool palaceAlpha = App.Settings?.Config?.PalaceAlpha == true;
            var entries = LogPathHelper.EnumerateActiveLogs(_state.LogPath, palaceAlpha, now);
            if (entries.Count == 0)
            {
                menu.Items.Add(new MenuItem { Header = "(No active servers found)", IsEnabled = false });
                menu.PlacementTarget = addTabBtn;
                menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                menu.IsOpen = true;
                return;
            }

            foreach (var entry in entries)
            {
                // A server already shown in a tab is skipped, matching its name to the tab header
                // case-insensitively, so the same server can't open twice.
                if (_state.CurrentTabs.Values.Any(t => t.Header.Equals(entry.ServerName, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                // The path rides on Tag and the name on Header, and the click handler reads both
                // back from the sender, so each item opens its own server.
                var item = new MenuItem { Header = entry.ServerName, Tag = entry.LogFilePath };
                item.Click += (s, _) =>
                {
                    if (s is not MenuItem mi) return;
                    if (mi.Tag is not string path) return;
                    if (mi.Header is not string header) return;
                    OpenServerTab(header, path);
                };
                menu.Items.Add(item);
            }

            // If every active server was skipped as already open, a disabled note replaces the
            // empty menu.
            if (menu.Items.Count == 0)
            {
                menu.Items.Add(new MenuItem { Header = "(All servers already open)", IsEnabled = false });
            }

            menu.PlacementTarget = addTabBtn;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        private void OpenServerTab(string serverName, string logFilePath)
        {
            _tabManager.AddTab(serverName, logFilePath);
        }

    }
}
