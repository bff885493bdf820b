using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Windows;
using LogCastle.Models;

namespace LogCastle.Services;

/// <summary>
/// The program's shared state, reached through <c>App.State</c>. The dictionaries are concurrent
/// because the tail, sync and UI threads all read and write them.
/// </summary>
public sealed class AppState
{
    /// <summary>Open server tabs by uid.</summary>
    public ConcurrentDictionary<string, TabState> CurrentTabs { get; } = new();

    /// <summary>Log file path to the uid of the tab that shows it.</summary>
    public ConcurrentDictionary<string, string> LogPathToUidMapping { get; } = new();

    /// <summary>True for a tab while its log history is being replayed.</summary>
    public ConcurrentDictionary<string, bool> TabLoadingState { get; } = new();

    /// <summary>Keys are "uid:elementName" of panes that should scroll to the bottom.</summary>
    public ConcurrentDictionary<string, bool> PendingScrollToBottom { get; } = new();

    /// <summary>
    /// Holds ChatRenderer's internal burst and pending-pill records, which are not public, so the
    /// values are typed object.
    /// </summary>
    public ConcurrentDictionary<string, object> BurstState { get; } = new();

    /// <summary>Keys are "uid|name": the time of that user's last live enter.</summary>
    public ConcurrentDictionary<string, DateTime> LastEnterEvent { get; } = new();

    /// <summary>The pill of that enter, weakly held so a removed pill can be collected.</summary>
    public ConcurrentDictionary<string, WeakReference<FrameworkElement>> LastEnterPill { get; } = new();

    /// <summary>Downloaded GIF bytes by URL.</summary>
    public ConcurrentDictionary<string, byte[]> GifBytesCache { get; } = new();

    /// <summary>Parsed messages by their <see cref="ParsedMessage.MessageHash"/>.</summary>
    public ConcurrentDictionary<string, ParsedMessage> MessagesByHash { get; } = new();

    // Sync state: the lists are locked by their readers and writers.
    public ConcurrentDictionary<string, List<RemoteReactionEntry>> ReactionsByMessage { get; } = new();
    public ConcurrentDictionary<string, List<RemoteReplyEntry>> RepliesByChildHash { get; } = new();
    public ConcurrentDictionary<string, List<RepliesToParentEntry>> RepliesByParentHash { get; } = new();
    public ConcurrentDictionary<string, bool> ThreadCollapseExpanded { get; } = new();
    public ConcurrentDictionary<string, string> MyActivePairings { get; } = new();

    /// <summary>
    /// Server name to the hash of the message that a card's Reply button marked; the user's next
    /// own live line on that server is sent as the reply to it.
    /// </summary>
    public ConcurrentDictionary<string, string> PendingReplies { get; } = new();

    /// <summary>Verified user names to their signature colour (null when none is set).</summary>
    public ConcurrentDictionary<string, string?> VerifiedPairings { get; } = new();

    public TickCoordinator Ticks { get; } = new();

    /// <summary>All time reads go through this, so tests can substitute a fake clock.</summary>
    public TimeProvider TimeProvider { get; } = TimeProvider.System;

    /// <summary>
    /// The chat client's log folder: Documents\PalaceChat\Logs of the current user. The file
    /// layout inside it is described in <see cref="LogCastle.Helpers.LogPathHelper"/>.
    /// </summary>
    public string LogPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PalaceChat", "Logs");

    /// <summary>The folder the program runs from (sounds, the updater).</summary>
    public string ProjectPath { get; } = AppContext.BaseDirectory;

    public Version CurrentVersion { get; } = typeof(AppState).Assembly.GetName().Version ?? new Version(1, 0);

    // The version files live on the product's web server, whose address is a setting (its
    // default host never resolves here; UpdateService treats the failed fetch as "no update").
    // The settings are read on each use because App creates this object before App.Settings.
    public string VersionFileUrl => $"{App.Settings.Config.WebServerUrl.TrimEnd('/')}/logcastle/version.txt";
    public string BetaVersionFileUrl => $"{App.Settings.Config.WebServerUrl.TrimEnd('/')}/logcastle/version-beta.txt";

    /// <summary>
    /// A build is a beta when its informational version carries a "-beta" suffix, for example
    /// &lt;Version&gt;1.4.0-beta&lt;/Version&gt; in the project file.
    /// </summary>
    public bool IsBetaRelease { get; } =
        typeof(AppState).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion.Contains("-beta", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>The user's name in the chat client, once it has been read from its window.</summary>
    public string? Username { get; set; }
}
