using System.Net.Http;
using System.Windows;
using LogCastle.Services;

namespace LogCastle;

public partial class App : Application
{
    // The services are static initialisers rather than OnStartup work, so they also exist when
    // another program calls LogCastle classes without this App having started. They run in
    // textual order, so each one may use those declared above it.
    public static AppState State { get; } = new();
    public static SettingsService Settings { get; } = new();

    /// <summary>One client for the whole program, so connections are pooled and reused.</summary>
    public static HttpClient Http { get; } = new();

    public static Localizer Loc { get; } = new();
    public static EmoticonService? Emoticons { get; } = new EmoticonService();
    public static IdentityService? Identity { get; } = new IdentityService(Settings);
    public static SyncClient? Sync { get; } = new SyncClient(State, Identity);
    public static TranslationService Translation { get; } = new TranslationService(Settings);
    public static ThreadCollapseService? Threads { get; } = new ThreadCollapseService(State, Settings);

    static App()
    {
        // The static constructor body runs after all initialisers above, so State.Ticks exists.
        Threads.Start();
    }
}
