using System.IO;

namespace LogCastle.Services;

/// <summary>
/// Watches LogCastleSettingsv2.json and ColorConfigure's Settings.config and, once the files have
/// been quiet for a moment, calls back on the thread that called <see cref="Start"/>. The callback
/// decides through <see cref="SettingsService.Reload"/> whether anything really changed. Uses no
/// WPF type: the UI thread is reached through its SynchronizationContext.
/// </summary>
public sealed class SettingsConfigWatcher : IDisposable
{
    /// <summary>
    /// Editors and XmlDocument.Save raise several events per save, and a read in the middle of a
    /// save sees half a file, so the callback waits until events stop for this long.
    /// </summary>
    private static readonly TimeSpan s_debounce = TimeSpan.FromMilliseconds(300);

    private readonly SettingsService _settings;
    private readonly Action _onChanged;
    private readonly Timer _debounceTimer;
    private FileSystemWatcher? _watcher;
    private SynchronizationContext? _context;

    public SettingsConfigWatcher(SettingsService settings, Action onChanged)
    {
        _settings = settings;
        _onChanged = onChanged;
        _debounceTimer = new Timer(_ => Fire());
    }

    public void Start()
    {
        _context = SynchronizationContext.Current;
        // Both files live in the same folder, so one watcher with two filters covers them.
        _watcher = new FileSystemWatcher(Path.GetDirectoryName(_settings.SettingsFilePath)!)
        {
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.FileName,
        };
        _watcher.Filters.Add(Path.GetFileName(_settings.SettingsFilePath));
        _watcher.Filters.Add(Path.GetFileName(_settings.ColorConfig.ConfigFilePath));
        _watcher.Changed += OnFileEvent;
        _watcher.Created += OnFileEvent;
        // Some editors save by writing a temporary file and renaming it over the original.
        _watcher.Renamed += OnFileEvent;
        _watcher.EnableRaisingEvents = true;
    }

    private void OnFileEvent(object sender, FileSystemEventArgs e) =>
        _debounceTimer.Change(s_debounce, Timeout.InfiniteTimeSpan);

    private void Fire()
    {
        if (_context != null) _context.Post(_ => _onChanged(), null);
        else _onChanged();
    }

    public void Dispose()
    {
        _watcher?.Dispose();
        _debounceTimer.Dispose();
    }
}
