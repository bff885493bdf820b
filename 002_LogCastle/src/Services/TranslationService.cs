using TranslationServerStandIn;

namespace LogCastle.Services;

/// <summary>
/// The program's translation client. Requests go to the translation server stand-in and answers
/// are kept in the on-disk response cache, so a repeated text is not asked for twice. This part
/// holds no WPF type, so the tests link it; filling whisper cards is in
/// TranslationService.Cards.cs.
/// </summary>
public sealed partial class TranslationService
{
    private readonly SettingsService _settings;
    private readonly TranslationServer _server = new();
    private readonly GptCacheService _cache = new();

    public TranslationService(SettingsService settings)
    {
        _settings = settings;
        ReloadWhitelist();
    }

    /// <summary>Users, phrases and words whose messages are never translated.</summary>
    public TranslationWhitelist Whitelist { get; } = new();

    public IReadOnlyList<string> Languages => TranslationServer.Languages;

    /// <summary>Takes the skip lists from the settings again after they changed.</summary>
    public void ReloadWhitelist()
    {
        var cfg = _settings.Config;
        Whitelist.Configure(cfg.TranslationSkipWords, cfg.TranslationSkipPhrases, cfg.TranslationSkipUsers);
    }

    public async Task<string> TranslateAsync(string text, string targetLanguage = "en")
    {
        var question = "translate:" + targetLanguage + ":" + text;
        var cached = await _cache.GetCachedResponseAsync(question);
        if (cached is not null) return cached;
        var translated = _server.Translate(text, targetLanguage);
        await _cache.UpdateCacheAsync(question, translated);
        return translated;
    }

    /// <summary>
    /// The translation of an incoming message, or null when translation is off, the skip list
    /// covers the message or its sender, or the text is already in the reader's language.
    /// </summary>
    public async Task<string?> TranslateIncomingTextAsync(string body, string userName)
    {
        if (!_settings.Config.TranslationEnabled || Whitelist.ShouldSkip(body, userName)) return null;
        var translated = await TranslateAsync(body);
        return translated == body ? null : translated;
    }
}
