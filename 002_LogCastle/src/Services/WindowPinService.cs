/*
 * Keeps the main window topmost only while the Palace chat client, or this program right after it,
 * is in the foreground. It also makes the window minimize and restore with the client and copies
 * the client's username into the shared state. Start must run after construction: it records this
 * process ID, registers a 5-second username tick and a 500 ms follow tick, hooks foreground
 * changes, and pins at once if the client is running. The hook and the tick both decide topmost
 * through ClassifyPid and the shared _palaceWasActive flag, and the tick repairs the style if a
 * hook event was missed.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Diagnostics;
using LogCastle.Helpers;

namespace LogCastle.Services;

public sealed class WindowPinService : IDisposable
{
    // SWP_NOSIZE | SWP_NOMOVE, and SWP_NOACTIVATE so that pinning never takes focus from the client.
    private const uint SWP_NOSIZE_NOMOVE_NOACTIVATE = 0x0013;

    private readonly Window _window;
    private readonly AppState _state;
    /// <summary>
    /// Held in a field so the delegate stays alive while native code holds the hook; Dispose clears
    /// it only after unhooking.
    /// </summary>
    private Win32Interop.WinEventDelegate? _foregroundHookDelegate;
    private nint _foregroundHookHandle = IntPtr.Zero;
    /// <summary>
    /// The last client window found, kept so minimize-follow can go on using it when a later lookup
    /// finds none.
    /// </summary>
    private nint _lastPChatHwnd = IntPtr.Zero;
    private uint _lcPid;
    /// <summary>
    /// Process ID to kind, filled by ClassifyPid and pruned in MinimizeFollowTick once it holds
    /// more than 256 entries.
    /// </summary>
    private readonly ConcurrentDictionary<uint, PidKind> _pidCache = new();

    private IDisposable? _usernameTick;
    private IDisposable? _minimizeFollowTick;
    /// <summary>
    /// Set when this window was minimized because the client was minimized, so only that case
    /// restores it automatically.
    /// </summary>
    private bool _palaceWasMinimized;
    /// <summary>
    /// Set when the user restores the window while following the client's minimize; it blocks
    /// following until both windows are normal again.
    /// </summary>
    private bool _userTookControl;
    /// <summary>
    /// Counts minimizes made by this class so that OnWindowStateChanged ignores the state change
    /// each one causes.
    /// </summary>
    private int _programmaticMinimize;
    /// <summary>
    /// True while the client was the most recent foreground app, so a switch to one of our own
    /// windows keeps the pin.
    /// </summary>
    private bool _palaceWasActive;

    /// <summary>
    /// Read on each call, so a change to PalaceAlpha applies at the next lookup; a missing config
    /// means "PalaceChat".
    /// </summary>
    private static string TargetProcessName() =>
        App.Settings?.Config?.PalaceAlpha == true ? "Palace" : "PalaceChat";

    /// <summary>
    /// Returns the first client process that has a main window, or zero if there is none or the
    /// lookup throws.
    /// </summary>
    private static nint ResolvePalaceMainWindow()
    {
        try
        {
            string name = TargetProcessName();
            foreach (var p in Process.GetProcessesByName(name))
            {
                if (p.MainWindowHandle != IntPtr.Zero) return p.MainWindowHandle;
            }
        }
        catch { }
        return IntPtr.Zero;
    }

    /// <summary>
    /// ClassifyPid never stores Unknown, and a cached Unknown is treated as a miss.
    /// </summary>
    private enum PidKind : byte { Unknown = 0, Palace = 1, LogCastle = 2, Other = 3 }
    /// <summary>
    /// Set by SuspendPin and ResumePin and checked first by both the foreground hook and the follow
    /// tick.
    /// </summary>
    private volatile bool _suspended;
    /// <summary>
    /// The user's choice on the tabs' Pin buttons. A dialog's ResumePin re-pins only while it is
    /// on, so closing a dialog restores the user's choice.
    /// </summary>
    private bool _userPinned = true;

    /// <summary>
    /// Stores the choice before acting, because ResumePin checks _userPinned and would otherwise
    /// ignore a new true.
    /// </summary>
    public void SetUserPinned(bool pinned)
    {
        _userPinned = pinned;
        if (pinned) ResumePin();
        else SuspendPin();
    }

    /// <summary>
    /// Drops topmost and stops all pinning until ResumePin is called while the user's pin is on.
    /// </summary>
    public void SuspendPin()
    {
        _suspended = true;
        try
        {
            var hwnd = new WindowInteropHelper(_window).Handle;
            if (hwnd != IntPtr.Zero)
                Win32Interop.SetWindowPos(hwnd, Win32Interop.HWND_NOTOPMOST, 0, 0, 0, 0,
                    SWP_NOSIZE_NOMOVE_NOACTIVATE);
        }
        catch { }
    }

    public void ResumePin()
    {
        // While the user's pin is off, the service stays suspended.
        if (!_userPinned) return;
        _suspended = false;
        try
        {
            // Without a running client the suspension is only lifted, and the next foreground
            // event or tick decides topmost.
            if (ResolvePalaceMainWindow() != IntPtr.Zero)
            {
                _palaceWasActive = true;
                var hwnd = new WindowInteropHelper(_window).Handle;
                if (hwnd != IntPtr.Zero)
                    Win32Interop.SetWindowPos(hwnd, Win32Interop.HWND_TOPMOST, 0, 0, 0, 0,
                        SWP_NOSIZE_NOMOVE_NOACTIVATE);
            }
        }
        catch { }
    }

    public WindowPinService(Window window, AppState state) { _window = window; _state = state; }

    public void Start()
    {
        // Saved so ClassifyPid can tell this program's windows apart from every other process.
        _lcPid = (uint)Process.GetCurrentProcess().Id;

        // Runs once now so the username is set before the first 5-second tick.
        TryUpdateUsername();
        _usernameTick = _state.Ticks.Register(TimeSpan.FromSeconds(5), TryUpdateUsername, "WindowPin.Username");
        _minimizeFollowTick = _state.Ticks.Register(TimeSpan.FromMilliseconds(500),
            () => MinimizeFollowTick(null, EventArgs.Empty), "WindowPin.MinimizeFollow");

        _foregroundHookDelegate = OnForegroundChanged;
        _foregroundHookHandle = Win32Interop.SetWinEventHook(
            Win32Interop.EVENT_SYSTEM_FOREGROUND, Win32Interop.EVENT_SYSTEM_FOREGROUND,
            IntPtr.Zero, _foregroundHookDelegate, 0, 0, Win32Interop.WINEVENT_OUTOFCONTEXT);

        // Pin immediately if pchat is already running.
        try
        {
            if (ResolvePalaceMainWindow() != IntPtr.Zero)
            {
                _palaceWasActive = true;
                var hwnd = new WindowInteropHelper(_window).Handle;
                // The window may not have a handle yet, so one is created and then read again.
                if (hwnd == IntPtr.Zero) new WindowInteropHelper(_window).EnsureHandle();
                if ((hwnd = new WindowInteropHelper(_window).Handle) != IntPtr.Zero)
                    Win32Interop.SetWindowPos(hwnd, Win32Interop.HWND_TOPMOST, 0, 0, 0, 0,
                        SWP_NOSIZE_NOMOVE_NOACTIVATE);
            }
        }
        catch { }

        // Subscribed last, after the initial pin, so only later state changes are counted.
        _window.StateChanged += OnWindowStateChanged;
    }

    /// <summary>
    /// Called for each foreground change on the desktop; classifies the process owning the new
    /// foreground window.
    /// </summary>
    private void OnForegroundChanged(nint hWinEventHook, uint eventType, nint hwnd,
        int idObject, int idChild, uint dwEventThread, uint dwmsEventTime)
    {
        if (_suspended) return;
        try
        {
            Win32Interop.GetWindowThreadProcessId(hwnd, out uint fgPid);

            var lcHwnd = new WindowInteropHelper(_window).Handle;
            // Nothing can be pinned before this window has a handle.
            if (lcHwnd == IntPtr.Zero) return;

            uint swpFlags = SWP_NOSIZE_NOMOVE_NOACTIVATE;

            switch (ClassifyPid(fgPid))
            {
                case PidKind.Palace:
                    _palaceWasActive = true;
                    Win32Interop.SetWindowPos(lcHwnd, Win32Interop.HWND_TOPMOST, 0, 0, 0, 0, swpFlags);
                    break;
                case PidKind.LogCastle:
                    // One of our own windows took the foreground. Stay pinned only if
                    // pchat was the active app before that.
                    if (_palaceWasActive)
                        Win32Interop.SetWindowPos(lcHwnd, Win32Interop.HWND_TOPMOST, 0, 0, 0, 0, swpFlags);
                    break;
                // Any other app, including an unknown PID 0, clears the flag, so a later switch to
                // one of our own windows does not re-pin.
                default:
                    _palaceWasActive = false;
                    Win32Interop.SetWindowPos(lcHwnd, Win32Interop.HWND_NOTOPMOST, 0, 0, 0, 0, swpFlags);
                    break;
            }
        }
        catch { }
    }

    /// <summary>
    /// PID 0 is Other and our own PID is LogCastle without a lookup. Other PIDs are cached after
    /// one name lookup that must equal the target name exactly, so "PalaceChat" is Palace and
    /// "palacechat" is Other.
    /// </summary>
    private PidKind ClassifyPid(uint pid)
    {
        if (pid == 0) return PidKind.Other;
        if (pid == _lcPid) return PidKind.LogCastle;

        if (_pidCache.TryGetValue(pid, out var cached) && cached != PidKind.Unknown)
            return cached;

        string proc = Helpers.Win32Interop.GetProcessNameByPid(pid);
        var kind = proc == TargetProcessName() ? PidKind.Palace : PidKind.Other;
        _pidCache[pid] = kind;
        return kind;
    }

    /// <summary>
    /// Runs every 500 ms: first it corrects the topmost style against the current foreground
    /// window, then it makes this window follow the client's minimized state.
    /// </summary>
    private void MinimizeFollowTick(object? sender, EventArgs e)
    {
        if (_suspended) return;

        // Strip the topmost style unless we ARE the active app (foreground = pchat,
        // or = us while pchat was active).
        try
        {
            var selfHwnd = new WindowInteropHelper(_window).Handle;
            if (selfHwnd != IntPtr.Zero)
            {
                var fg = Win32Interop.GetForegroundWindow();
                var kind = PidKind.Other;
                bool selfForeground = false;
                if (fg != IntPtr.Zero)
                {
                    Win32Interop.GetWindowThreadProcessId(fg, out uint fgPid);
                    kind = ClassifyPid(fgPid);
                    selfForeground = kind == PidKind.LogCastle;
                }

                // Mirrors the foreground hook: the client in front, or this program in front while
                // the client was active before it.
                bool ownsFg = kind == PidKind.Palace ||
                              (selfForeground && _palaceWasActive);
                // Reads the actual extended style, so SetWindowPos is called only when it differs
                // from what ownsFg asks for.
                bool isTopmostStyle = (Win32Interop.GetWindowLong(selfHwnd, Win32Interop.GWL_EXSTYLE).ToInt64()
                    & Win32Interop.WS_EX_TOPMOST) != 0;

                if (ownsFg && !isTopmostStyle)
                {
                    Win32Interop.SetWindowPos(selfHwnd, Win32Interop.HWND_TOPMOST, 0, 0, 0, 0,
                        SWP_NOSIZE_NOMOVE_NOACTIVATE);
                }
                else if (!ownsFg && isTopmostStyle)
                {
                    _palaceWasActive = false;
                    Win32Interop.SetWindowPos(selfHwnd, Win32Interop.HWND_NOTOPMOST, 0, 0, 0, 0,
                        SWP_NOSIZE_NOMOVE_NOACTIVATE);
                }
            }
        }
        catch { }

        try
        {
            var current = ResolvePalaceMainWindow();
            // Leaves follow state untouched until a client window has been seen at least once.
            if (current == IntPtr.Zero && _lastPChatHwnd == IntPtr.Zero) return;
            if (current != IntPtr.Zero) _lastPChatHwnd = current;
            var hwnd = _lastPChatHwnd != IntPtr.Zero ? _lastPChatHwnd : current;
            if (hwnd == IntPtr.Zero) return;

            bool pchatMin = Win32Interop.IsIconic(hwnd);
            bool lcMin = _window.WindowState == WindowState.Minimized;

            // Both windows normal clears both flags, which ends any user override.
            if (!pchatMin && !lcMin)
            {
                _palaceWasMinimized = false;
                _userTookControl    = false;
            }
            else if (pchatMin && !lcMin && !_userTookControl)
            {
                _palaceWasMinimized = true;
                // Counted before the change so OnWindowStateChanged treats the resulting event as
                // ours.
                _programmaticMinimize++;
                _window.WindowState = WindowState.Minimized;
            }
            else if (!pchatMin && lcMin && _palaceWasMinimized && !_userTookControl)
            {
                _palaceWasMinimized = false;
                _window.WindowState = WindowState.Normal;
            }

            // Prune dead PIDs once the cache grows.
            if (_pidCache.Count > 256)
            {
                foreach (var kvp in _pidCache)
                {
                    // A process that cannot be opened counts as gone and is dropped; an opened
                    // handle is closed right away.
                    nint h = Win32Interop.OpenProcess(0x1000 /* PROCESS_QUERY_LIMITED_INFORMATION */, false, kvp.Key);
                    if (h == IntPtr.Zero) _pidCache.TryRemove(kvp.Key, out _);
                    else Win32Interop.CloseHandle(h);
                }
            }
        }
        catch { }
    }

    private void OnWindowStateChanged(object? sender, EventArgs e)
    {
        // Consumes one count per programmatic minimize, so only state changes made by the user
        // fall through.
        if (_programmaticMinimize > 0) { _programmaticMinimize--; return; }
        // The user restored the window while it was following the client's minimize, so automatic
        // minimizing stops until both windows are normal.
        if (_palaceWasMinimized && _window.WindowState != WindowState.Minimized)
            _userTookControl = true;
    }

    /// <summary>
    /// Polled every 5 seconds; pairing is tried only when the client's name differs from the stored
    /// one.
    /// </summary>
    private void TryUpdateUsername()
    {
        try
        {
            var palaceName = Helpers.PalaceChatInterop.GetUsername();
            if (!string.IsNullOrEmpty(palaceName) && palaceName != _state.Username)
            {
                _state.Username = palaceName;
                MaybeAutoPair(palaceName);
            }
        }
        catch { }
    }

    private void MaybeAutoPair(string newPalaceName)
    {
        // Only fires when sync is enabled, the user has an identity, and the active
        // server is set. Pair binds the new palace name to the existing user account.
        var cfg = App.Settings?.Config;
        if (cfg is null || !cfg.SyncEnabled) return;
        var identity = App.Identity;
        var sync = App.Sync;
        if (identity is null || sync is null || !identity.HasIdentity) return;

        // Active server is the currently-selected tab's header.
        var selectedTab = (_window.FindName("tabControl") as TabControl)?.SelectedItem as TabItem;
        var serverName = selectedTab?.Header as string;
        if (string.IsNullOrEmpty(serverName)) return;

        // Skip if pairing is already in place for this exact name on this server.
        if (_state.MyActivePairings.TryGetValue(serverName, out var existing)
            && string.Equals(existing, newPalaceName, StringComparison.Ordinal))
        {
            return;
        }

        // Pairing runs on the thread pool, so the tick returns at once; failures other than
        // "claimed" and any exceptions leave the pairings unchanged.
        _ = Task.Run(async () =>
        {
            try
            {
                var r = await sync.PairAsync(serverName, newPalaceName);
                if (r.Ok)
                {
                    _state.MyActivePairings[serverName] = newPalaceName;
                }
                else if (r.Code == "claimed")
                {
                    // The suffix records that the name is already claimed, and the entry no longer
                    // equals the plain name in the check above.
                    _state.MyActivePairings[serverName] = newPalaceName + "|claimed";
                }
            }
            catch { }
        });
    }

    /// <summary>
    /// Stops both ticks before unhooking, so no callback runs against a cleared cache. Zeroed
    /// handles and nulled fields make a second call do nothing more.
    /// </summary>
    public void Dispose()
    {
        _minimizeFollowTick?.Dispose();
        _minimizeFollowTick = null;
        _usernameTick?.Dispose();
        _usernameTick = null;
        _window.StateChanged -= OnWindowStateChanged;
        if (_foregroundHookHandle != IntPtr.Zero)
        {
            Win32Interop.UnhookWinEvent(_foregroundHookHandle);
            _foregroundHookHandle = IntPtr.Zero;
        }
        _foregroundHookDelegate = null;
        _pidCache.Clear();
    }
}
