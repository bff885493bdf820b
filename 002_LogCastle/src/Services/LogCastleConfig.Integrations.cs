namespace LogCastle.Services;

/// <summary>
/// Settings of the sync account, the Discord relay and translation.
/// </summary>
public partial class LogCastleConfig
{
    /// <summary>The sync account of this user; 0 until the sync panel creates one.</summary>
    public long SyncAccountId { get; set; }

    /// <summary>The profile colour that marks this user's verified names for other users.</summary>
    public string SyncProfileColor { get; set; } = "#43A047";

    public string DiscordWebhookUrl { get; set; } = "";

    /// <summary>Named webhooks, shown as channel chips in the Discord expander.</summary>
    public List<DiscordChannel> DiscordChannels { get; set; } = new();

    public bool TranslationEnabled { get; set; }
    public List<string> TranslationSkipWords { get; set; } = new();
    public List<string> TranslationSkipPhrases { get; set; } = new();
    public List<string> TranslationSkipUsers { get; set; } = new();

    /// <summary>
    /// The address of the product's web server, which answers the GIF search and holds the
    /// version files; stubs/WebServer stands in for it at an address such as http://localhost:8080.
    /// </summary>
    public string WebServerUrl { get; set; } = "https://zenvatec.example";
}

public sealed class DiscordChannel
{
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
}
